/*
 * Builds PJL rewrites for one vendor in a fixed order. First come the user name, the job name set
 * to the job id, the JobAcct1 attribute and an optional DMINFO-to-COMMENT change; then folding,
 * stapling, punching and binding. Folding, stapling and punching each replace a four-line
 * PROCESSING block chosen by its PROCESSINGTYPE, while binding and sheets-per-set are single
 * quoted settings. Enum values are mapped to PJL option strings through the fixed dictionaries and
 * switches below.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Configuration;
using Contracts;
namespace JobModifier
{
	public class HpPjlModifications : IHeaderModificationGroup
	{
		public List<HeaderModification> Modifications { get; }

		public string InsertionLinePrefix => "@PJL ENTER";

		public string StopDoingModificationsAfterThis { get; }

		/// <summary>
		/// Two folding values share V_IN_TOP. A value missing from this map gets no PROCESSING
		/// block but still gets SHEETSPERSET.
		/// </summary>
		private readonly ImmutableDictionary<Folding, string> foldingOptions = new Dictionary<Folding, string>
		{
			{
				Folding.Folding_C,
				"C_IN_TOP"
			},
			{
				Folding.Folding_Z,
				"V_IN_TOP"
			},
			{
				Folding.Folding_DoublePage,
				"V_IN_TOP"
			},
			{
				Folding.None,
				"NONE"
			}
		}.ToImmutableDictionary();

		private readonly ImmutableDictionary<Stapling, string> staplingOptions = new Dictionary<Stapling, string>
		{
			{
				Stapling.TopLeft,
				"LEFT_1PT_ANGLED"
			},
			{
				Stapling.TopRight,
				"RIGHT_1PT_ANGLED"
			},
			{
				Stapling.Left,
				"LEFT_2PT"
			},
			{
				Stapling.Right,
				"RIGHT_2PT"
			},
			{
				Stapling.Top,
				"TOP_2PT"
			},
			{
				Stapling.None,
				"NONE"
			}
		}.ToImmutableDictionary();

		/// <summary>
		/// Only two binding values are mapped; any other value adds nothing.
		/// </summary>
		private readonly ImmutableDictionary<Binding, string> bindingOptions = new Dictionary<Binding, string>
		{
			{
				Binding.LongEdge,
				"LONGEDGE"
			},
			{
				Binding.ShortEdge,
				"SHORTEDGE"
			}
		}.ToImmutableDictionary();

		public HpPjlModifications(IDeliveryConfiguration deliveryConfiguration, PrintRequest request)
		{
			Modifications = new List<HeaderModification>();
			string userName = request.User.UserName;
			// The raw name is passed here because ReplaceQuotedValue strips quotes and control
			// characters itself. JOBATTR instead uses ToPjlText and appends its own closing quote.
			Modifications.ReplaceQuotedValue("USERNAME", userName);
			// JOBNAME carries the job id, not the title.
			Modifications.ReplaceQuotedValue("JOBNAME", request.PrintJob.JobId.ToString());
			Modifications.ReplaceValue("JOBATTR=\"JobAcct1", ToPjlText(userName) + "\"");
			if (deliveryConfiguration.RemovePjlDminfoForHp)
			{
				// Because Replace appends .*\n, the whole DMINFO line, tail included, becomes a
				// bare @PJL COMMENT DMINFO line. The add flag defaults to true, so that line is
				// also added when none is found.
				Modifications.Replace("@PJL DMINFO", "@PJL COMMENT DMINFO");
			}
			FinishingOptions finishingOptions = request.PrintJob.FinishingOptions;
			ApplyFolding(finishingOptions.Folding);
			ApplyStapling(finishingOptions.Stapling);
			ApplyPunching(finishingOptions.Punching);
			ApplyBinding(finishingOptions.Binding);
		}

		private static string ToPjlText(string value)
		{
			return value == null ? null : new string(value.Where(c => c != '"' && !char.IsControl(c)).ToArray());
		}

		/// <summary>
		/// Matches four consecutive lines joined by newlines, and Replace appends .*\n after the
		/// BOUNDARY line. The TYPE line has no trailing .*, so it must end right after the quoted
		/// type.
		/// </summary>
		private string CreateMultilinePattern(string targetProcessingType)
		{
			return string.Join("\n", ".*@PJL\\s+SET\\s+PROCESSINGACTION\\s*=.*", ".*@PJL\\s+SET\\s+PROCESSINGTYPE\\s*=\\s*\"" + targetProcessingType + "\"", ".*@PJL\\s+SET\\s+PROCESSINGOPTION\\s*=.*", ".*@PJL\\s+SET\\s+PROCESSINGBOUNDARY\\s*=.*");
		}

		/// <summary>
		/// Example for Stapling.Left: PROCESSINGACTION=APPEND, PROCESSINGTYPE="STAPLING",
		/// PROCESSINGOPTION="LEFT_2PT" and PROCESSINGBOUNDARY=MOPY, one line each. Folding passes
		/// SET as the boundary instead of MOPY.
		/// </summary>
		private string CreateMultilineReplacement(string targetProcessingType, string newProcessingOption, string newProcessingBoundary = "MOPY")
		{
			return string.Join("\n", "@PJL SET PROCESSINGACTION=APPEND", "@PJL SET PROCESSINGTYPE=\"" + targetProcessingType + "\"", "@PJL SET PROCESSINGOPTION=\"" + newProcessingOption + "\"", "@PJL SET PROCESSINGBOUNDARY=" + newProcessingBoundary);
		}

		private void ApplyStapling(Stapling stapling)
		{
			if (stapling == Stapling.None)
			{
				return;
			}
			if (staplingOptions.TryGetValue(stapling, out var value))
			{
				Modifications.ReplaceProcessingGroupByType(CreateMultilinePattern("STAPLING"), CreateMultilineReplacement("STAPLING", value));
			}
		}

		private void ApplyFolding(Folding folding)
		{
			if (folding == Folding.None)
			{
				return;
			}
			if (foldingOptions.TryGetValue(folding, out var value))
			{
				Modifications.ReplaceProcessingGroupByType(CreateMultilinePattern("FOLDING"), CreateMultilineReplacement("FOLDING", value, "SET"));
			}
			// Folding_DoublePage sets SHEETSPERSET to "5"; every other non-None folding sets "1".
			Modifications.ReplaceQuotedValue("SHEETSPERSET", (folding == Folding.Folding_DoublePage) ? "5" : "1");
		}

		private void ApplyBinding(Binding binding)
		{
			if (bindingOptions.TryGetValue(binding, out var value))
			{
				Modifications.ReplaceQuotedValue("BINDING", value);
			}
		}

		private void ApplyPunching(Punching punching)
		{
			if (punching != Punching.None)
			{
				// The position and the hole suffix are concatenated: TopBoth gives LEFT + _3PT_US
				// = LEFT_3PT_US. A value that neither switch knows gives empty text, which is sent
				// as NONE.
				string text = GetPunchingPosition(punching) + GetPunchingHoles(punching);
				Modifications.ReplaceProcessingGroupByType(CreateMultilinePattern("PUNCH"), CreateMultilineReplacement("PUNCH", (text != string.Empty) ? text : "NONE"));
			}
		}

		private string GetPunchingPosition(Punching punching)
		{
			return punching switch
			{
				Punching.TopLeft => "LEFT", 
				Punching.TopBoth => "LEFT", 
				Punching.TopCenter => "LEFT", 
				Punching.BottomLeft => "RIGHT", 
				Punching.BottomRight => "RIGHT", 
				Punching.BottomBoth => "RIGHT", 
				Punching.Left => "TOP", 
				Punching.RightBoth => "TOP", 
				Punching.Right => "TOP", 
				Punching.None => string.Empty, 
				_ => string.Empty, 
			};
		}

		private string GetPunchingHoles(Punching punching)
		{
			return punching switch
			{
				Punching.TopLeft => "_2PT_DIN", 
				Punching.TopBoth => "_3PT_US", 
				Punching.TopCenter => "_4PT_DIN", 
				Punching.BottomLeft => "_2PT_DIN", 
				Punching.BottomRight => "_3PT_US", 
				Punching.BottomBoth => "_4PT_DIN", 
				Punching.Left => "_2PT_DIN", 
				Punching.RightBoth => "_3PT_US", 
				Punching.Right => "_4PT_DIN", 
				Punching.None => string.Empty, 
				_ => string.Empty, 
			};
		}
	}
}
