// Stand-in for the IPP client library (not public): binary encoding of IPP messages (RFC 8010).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Ipp.Converter.Exceptions;
using Ipp.Core;

namespace Ipp.Converter
{
    public static class IppConverter
    {
        public static async Task Write(IppMessage message, Stream stream)
        {
            var buffer = new MemoryStream();
            var version = message.Version.Split('.');
            buffer.WriteByte(byte.Parse(version[0]));
            buffer.WriteByte(byte.Parse(version[1]));
            WriteInt16(buffer, message.OperationId.HasValue ? (short)message.OperationId.Value : (short)(message.StatusCode ?? IppStatusCode.SuccessfulOk));
            WriteInt32(buffer, message.RequestId);

            WriteGroup(buffer, IppTag.OperationAttributes, message.OperationAttributes);
            if (message.JobAttributes.Count > 0)
            {
                WriteGroup(buffer, IppTag.JobAttributes, message.JobAttributes);
            }

            if (message.PrinterAttributes.Count > 0)
            {
                WriteGroup(buffer, IppTag.PrinterAttributes, message.PrinterAttributes);
            }

            buffer.WriteByte((byte)IppTag.EndOfAttributes);

            await stream.WriteAsync(buffer.GetBuffer(), 0, (int)buffer.Length).ConfigureAwait(false);
        }

        public static async Task<IppMessage> Read(Stream stream)
        {
            var header = await ReadBytes(stream, 8).ConfigureAwait(false);
            var message = new IppMessage
            {
                Version = $"{header[0]}.{header[1]}",
                StatusCode = (IppStatusCode)(short)((header[2] << 8) | header[3]),
                RequestId = (header[4] << 24) | (header[5] << 16) | (header[6] << 8) | header[7]
            };

            List<IppAttribute> group = null;
            IppAttribute attribute = null;
            while (true)
            {
                var tag = (await ReadBytes(stream, 1).ConfigureAwait(false))[0];
                if (tag == (byte)IppTag.EndOfAttributes)
                {
                    return message;
                }

                if (tag < 0x10)
                {
                    group = GetGroup(message, tag);
                    attribute = null;
                    continue;
                }

                var name = Encoding.UTF8.GetString(await ReadBytes(stream, await ReadLength(stream).ConfigureAwait(false)).ConfigureAwait(false));
                var value = DecodeValue(tag, await ReadBytes(stream, await ReadLength(stream).ConfigureAwait(false)).ConfigureAwait(false));

                if (name.Length > 0)
                {
                    if (group == null)
                    {
                        throw new IppConverterException($"Attribute [{name}] is outside of any attribute group.");
                    }

                    attribute = new IppAttribute((IppTag)tag, name, value);
                    group.Add(attribute);
                }
                else if (attribute != null)
                {
                    attribute.Values.Add(value);
                }
                else
                {
                    throw new IppConverterException("Additional value without an attribute.");
                }
            }
        }

        private static List<IppAttribute> GetGroup(IppMessage message, byte tag)
        {
            switch ((IppTag)tag)
            {
                case IppTag.OperationAttributes:
                    return message.OperationAttributes;
                case IppTag.JobAttributes:
                    return message.JobAttributes;
                case IppTag.PrinterAttributes:
                    return message.PrinterAttributes;
                default:
                    return new List<IppAttribute>();
            }
        }

        private static void WriteGroup(Stream buffer, IppTag groupTag, List<IppAttribute> attributes)
        {
            buffer.WriteByte((byte)groupTag);
            foreach (var attribute in attributes)
            {
                for (var i = 0; i < attribute.Values.Count; i++)
                {
                    buffer.WriteByte((byte)attribute.Tag);
                    WriteBytes(buffer, i == 0 ? Encoding.UTF8.GetBytes(attribute.Name) : new byte[0]);
                    WriteBytes(buffer, EncodeValue(attribute.Values[i]));
                }
            }
        }

        private static byte[] EncodeValue(object value)
        {
            switch (value)
            {
                case int number:
                    return new[] { (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number };
                case bool flag:
                    return new[] { flag ? (byte)1 : (byte)0 };
                case string text:
                    return Encoding.UTF8.GetBytes(text);
                default:
                    throw new ArgumentException($"Unsupported IPP value type [{value.GetType()}].");
            }
        }

        private static object DecodeValue(byte tag, byte[] value)
        {
            if (tag < 0x20)
            {
                return null;
            }

            if ((tag == (byte)IppTag.Integer || tag == (byte)IppTag.Enum) && value.Length == 4)
            {
                return (value[0] << 24) | (value[1] << 16) | (value[2] << 8) | value[3];
            }

            if (tag == (byte)IppTag.Boolean && value.Length == 1)
            {
                return value[0] != 0;
            }

            if (tag >= 0x40 && tag <= 0x5F)
            {
                return Encoding.UTF8.GetString(value);
            }

            return value;
        }

        private static void WriteInt16(Stream buffer, short value)
        {
            buffer.WriteByte((byte)(value >> 8));
            buffer.WriteByte((byte)value);
        }

        private static void WriteInt32(Stream buffer, int value)
        {
            WriteInt16(buffer, (short)(value >> 16));
            WriteInt16(buffer, (short)value);
        }

        private static void WriteBytes(Stream buffer, byte[] bytes)
        {
            WriteInt16(buffer, (short)bytes.Length);
            buffer.Write(bytes, 0, bytes.Length);
        }

        private static async Task<int> ReadLength(Stream stream)
        {
            var length = await ReadBytes(stream, 2).ConfigureAwait(false);
            return (length[0] << 8) | length[1];
        }

        private static async Task<byte[]> ReadBytes(Stream stream, int count)
        {
            var bytes = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = await stream.ReadAsync(bytes, read, count - read).ConfigureAwait(false);
                if (n == 0)
                {
                    throw new IppConverterException("IPP message ended before its end-of-attributes tag.");
                }

                read += n;
            }

            return bytes;
        }
    }
}
