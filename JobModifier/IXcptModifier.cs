/*
 * Contract that makes a modified string from an XcptInJob and request.
 */
using Common;
using Contracts;

namespace JobModifier
{
	public interface IXcptModifier
	{
		string ModifyXcpt(XcptInJob xcpt, PrintRequest request);
	}
}
