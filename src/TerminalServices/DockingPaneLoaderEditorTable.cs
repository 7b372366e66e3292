/*
 * Turns a stream with a short header into a byte array, optionally DES-decrypting and then
 * deflate-decompressing the payload according to flag bits in that header. The Stream overload of
 * IncreaseReference brackets ListSymbol between two helper calls on syncRoot. ListSymbol reads the
 * header, writes the decrypted bytes into one static MemoryStream, and feeds that into the
 * decompress stage, which writes to a second static MemoryStream. It then returns a byte array
 * built from whichever stage ran last. Because both buffers are static and reset at the start of
 * each stage, decodes must not overlap. When the stored IV is all zeros, GetPublicKeyToken
 * supplies the IV from an assembly's public key token.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;


namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
	internal sealed class DockingPaneLoaderEditorTable
	{
		/// <summary>
		/// Shared lock target: the Stream overload passes it to the helpers around each decode, so
		/// only one call at a time uses the two static buffers below.
		/// </summary>
		private static readonly object syncRoot = ActivitySetEditorTable.IncreaseReference();

		/// <summary>
		/// The sentinel int.MaxValue selects sizing the decrypt buffer from the input stream's
		/// length rather than from this field.
		/// </summary>
		private static readonly int decryptedCapacity = int.MaxValue;

		/// <summary>
		/// Likewise, the sentinel int.MinValue selects sizing the decompress buffer at twice the
		/// source length.
		/// </summary>
		private static readonly int decompressedCapacity = int.MinValue;

		/// <summary>
		/// Reused by every call for decrypted bytes and reset through a helper with 0L before each
		/// use.
		/// </summary>
		private static readonly MemoryStream decryptedStream = ConditionConverterEditorTable.IncreaseReference(0);

		private static readonly MemoryStream decompressedStream = ConditionConverterEditorTable.IncreaseReference(0);

		/// <summary>
		/// Cuts the text obtained for the assembly at the index the helper reports for ','. A
		/// negative index means no comma, and the text is returned whole. Any exception is recorded
		/// together with the locals and then rethrown.
		/// </summary>
		private static string GetShortName(Assembly assembly)
		{
			string name = null;
			int commaIndex = 0;
			try
			{
				name = ImageFactoryEditorTable.IncreaseReference(assembly);
				commaIndex = DeploymentSettingsEditorTable.IncreaseReference(name, ',');
				if (commaIndex >= 0)
				{
					name = TreeNodeSetEditorTable.IncreaseReference(name, 0, commaIndex);
				}
				return name;
			}
			catch (Exception ex)
			{
				ErrorReport.Capture(ex, assembly, name, commaIndex);
				throw;
			}
		}

		/// <summary>
		/// Finds the "PublicKeyToken=" marker in the assembly's text, trying the lower-case
		/// spelling if that fails, and parses the 16 characters after it as one hexadecimal long
		/// that becomes the token bytes.
		/// </summary>
		private static byte[] GetPublicKeyToken(Assembly assembly)
		{
			string name = null;
			int tokenIndex = 0;
			string tokenText = null;
			long tokenValue = 0L;
			byte[] tokenBytes = null;
			byte[] result = null;
			try
			{
				try
				{
					name = ImageFactoryEditorTable.IncreaseReference(assembly);
					tokenIndex = DockingPaneTypeEditorTable.IncreaseReference(name, "PublicKeyToken=");
					if (tokenIndex < 0)
					{
						tokenIndex = DockingPaneTypeEditorTable.IncreaseReference(name, "publickeytoken=");
					}
					// If neither spelling is found, the shared fallback value is returned rather
					// than an exception thrown.
					if (tokenIndex < 0)
					{
						result = OutlineQueueEditorTable.reason;
						return result;
					}
					// 15 is the length of "PublicKeyToken=", so the index now points at the first
					// token character.
					tokenIndex += 15;
					// A token starting with 'n' or 'N' is treated as null and gets the fallback.
					if (DeviceCollectionEditorTable.IncreaseReference(name, tokenIndex) == 'n' || DeviceCollectionEditorTable.IncreaseReference(name, tokenIndex) == 'N')
					{
						result = OutlineQueueEditorTable.reason;
						return result;
					}
					// Example: for text ending "PublicKeyToken=0123456789abcdef", these 16
					// characters are parsed as the long 0x0123456789abcdef before conversion to
					// bytes.
					tokenText = TreeNodeSetEditorTable.IncreaseReference(name, tokenIndex, 16);
					tokenValue = ImageConverterEditorTable.IncreaseReference(tokenText, NumberStyles.HexNumber);
					tokenBytes = EditorManagerEditorTable.IncreaseReference(tokenValue);
					RegistryResolverEditorTable.IncreaseReference(tokenBytes);
					result = tokenBytes;
					return result;
				}
				catch
				{
				}
				// Any failure inside the parse, such as a short or non-hex token, is swallowed and
				// the fallback is returned.
				return OutlineQueueEditorTable.reason;
			}
			catch (Exception ex)
			{
				ErrorReport.Capture(ex, assembly, name, tokenIndex, tokenText, tokenValue, tokenBytes, result);
				throw;
			}
		}

		/// <summary>
		/// The release helper sits in finally, so a decode that throws still frees syncRoot for the
		/// next caller. The 97 is only forwarded and appears in error reports.
		/// </summary>
		internal static byte[] IncreaseReference(Stream stream)
		{
			byte[] result = null;
			object lockObject = null;
			try
			{
				ProcessSettingsEditorTable.IncreaseReference(lockObject = DockingPaneLoaderEditorTable.syncRoot);
				try
				{
					result = DockingPaneLoaderEditorTable.ListSymbol(97L, stream);
				}
				finally
				{
					AssistantEditorEditorTable.IncreaseReference(lockObject);
				}
				return result;
			}
			catch (Exception ex)
			{
				ErrorReport.Capture(ex, stream, result, lockObject);
				throw;
			}
		}

		/// <summary>
		/// Tries the locked path first. If that throws HostProtectionException, it decodes again
		/// without the lock. The token argument is used only in the error report.
		/// </summary>
		internal static byte[] IncreaseReference(long token, Stream stream)
		{
			byte[] result = null;
			try
			{
				try
				{
					result = DockingPaneLoaderEditorTable.IncreaseReference(stream);
				}
				catch (HostProtectionException)
				{
					result = DockingPaneLoaderEditorTable.ListSymbol(97L, stream);
				}
				return result;
			}
			catch (Exception ex)
			{
				ErrorReport.Capture(ex, token, stream, result);
				throw;
			}
		}

		internal static byte[] ListSymbol(long token, Stream stream)
		{
			Stream source = null;
			MemoryStream output = null;
			int headerIndex = 0;
			ushort flags = 0;
			DESCryptoServiceProvider des = null;
			byte[] key = null;
			byte[] iv = null;
			bool ivEmpty = false;
			byte ivByte = 0;
			ICryptoTransform decryptor = null;
			int blockSize = 0;
			byte[] outputBlock = null;
			byte[] inputBlock = null;
			int position = 0;
			int written = 0;
			byte[] finalBlock = null;
			DeflateStream deflate = null;
			int bufferSize = 0;
			int read = 0;
			byte[] buffer = null;
			byte[] raw = null;
			byte[] ivBytes = null;
			int ivIndex = 0;
			try
			{
				source = stream;
				output = SelectionEditorTable.reason;
				// Three header values are read and discarded, and the fourth, complemented, holds
				// the flags. Example: a fourth value of 0xF5 becomes 0xFF0A after ~, which sets
				// both bit 2 and bit 8, so the data is decrypted and then decompressed.
				for (headerIndex = 1; headerIndex < 4; headerIndex++)
				{
					int skipped = DatabaseAttributeEditorTable.IncreaseReference(stream);
				}
				flags = (ushort)DatabaseAttributeEditorTable.IncreaseReference(stream);
				flags = (ushort)~flags;
				// Decrypt stage: an 8-byte key and then an 8-byte IV are read from the stream
				// itself, directly after the flag value.
				if ((flags & 2) != 0)
				{
					des = PartitionCollectionEditorTable.IncreaseReference();
					key = GroupSettingsEditorTable.IncreaseReference(8);
					int keyRead = ResourceTableEditorTable.IncreaseReference(stream, key, 0, 8);
					DeploymentEventArgsEditorTable.IncreaseReference(des, key);
					iv = GroupSettingsEditorTable.IncreaseReference(8);
					int ivRead = ResourceTableEditorTable.IncreaseReference(stream, iv, 0, 8);
					ivEmpty = true;
					ivBytes = iv;
					// Stops at the first non-zero byte, so ivEmpty stays true only when every IV
					// byte is zero.
					for (ivIndex = 0; ivIndex < (int)DeviceTreeEditorTable.IncreaseReference(ivBytes); ivIndex++)
					{
						ivByte = ivBytes[ivIndex];
						if (ivByte != 0)
						{
							ivEmpty = false;
							break;
						}
					}
					if (ivEmpty)
					{
						// An all-zero IV is replaced by the public key token of the assembly the
						// helper returns, or by the fallback when that assembly has no token.
						iv = DockingPaneLoaderEditorTable.GetPublicKeyToken(OutlineInfoEditorTable.IncreaseReference());
					}
					TreeNodeTypeEditorTable.IncreaseReference(des, iv);
					if (DockingPaneLoaderEditorTable.decryptedStream == null)
					{
						if (DockingPaneLoaderEditorTable.decryptedCapacity == int.MaxValue)
						{
							ComponentHelperEditorTable.IncreaseReference(DockingPaneLoaderEditorTable.decryptedStream, (int)ViewDesignerEditorTable.IncreaseReference(stream));
						}
						else
						{
							ComponentHelperEditorTable.IncreaseReference(DockingPaneLoaderEditorTable.decryptedStream, DockingPaneLoaderEditorTable.decryptedCapacity);
						}
					}
					OptionsEditorTable.IncreaseReference(DockingPaneLoaderEditorTable.decryptedStream, 0L);
					decryptor = GroupDictionaryEditorTable.IncreaseReference(des);
					blockSize = DialogTreeEditorTable.IncreaseReference(decryptor);
					ActivatorOptionsEditorTable.IncreaseReference(decryptor);
					outputBlock = GroupSettingsEditorTable.IncreaseReference(ActivatorOptionsEditorTable.IncreaseReference(decryptor));
					inputBlock = GroupSettingsEditorTable.IncreaseReference(DialogTreeEditorTable.IncreaseReference(decryptor));
					position = (int)SelectionContextEditorTable.IncreaseReference(stream);
					// The strict < keeps the last 1 to blockSize bytes out of the loop so they go
					// through the final-block helper. Example: with position 20, length 40 and an
					// 8-byte block, the blocks at 20 and 28 are transformed here, and the 4 bytes
					// from 36 form the final block.
					while (position + blockSize < ViewDesignerEditorTable.IncreaseReference(stream))
					{
						int blockRead = ResourceTableEditorTable.IncreaseReference(stream, inputBlock, 0, blockSize);
						written = ControlStackEditorTable.IncreaseReference(decryptor, inputBlock, 0, blockSize, outputBlock, 0);
						ControlSettingsEditorTable.IncreaseReference(DockingPaneLoaderEditorTable.decryptedStream, outputBlock, 0, written);
						position += blockSize;
					}
					int lastRead = ResourceTableEditorTable.IncreaseReference(stream, inputBlock, 0, (int)(ViewDesignerEditorTable.IncreaseReference(stream) - position));
					finalBlock = IconTokenEditorTable.IncreaseReference(decryptor, inputBlock, 0, (int)(ViewDesignerEditorTable.IncreaseReference(stream) - position));
					ControlSettingsEditorTable.IncreaseReference(DockingPaneLoaderEditorTable.decryptedStream, finalBlock, 0, (int)DeviceTreeEditorTable.IncreaseReference(finalBlock));
					// Later stages read from the decrypted buffer, reset with 0L, instead of from
					// the original stream.
					source = DockingPaneLoaderEditorTable.decryptedStream;
					OptionsEditorTable.IncreaseReference(source, 0L);
					output = DockingPaneLoaderEditorTable.decryptedStream;
				}
				// Decompress stage: source is the decrypted buffer when bit 2 was set, and the
				// input stream otherwise.
				if ((flags & 8) != 0)
				{
					if (DockingPaneLoaderEditorTable.decompressedStream == null)
					{
						if (DockingPaneLoaderEditorTable.decompressedCapacity == int.MinValue)
						{
							ComponentHelperEditorTable.IncreaseReference(DockingPaneLoaderEditorTable.decompressedStream, (int)ViewDesignerEditorTable.IncreaseReference(source) * 2);
						}
						else
						{
							ComponentHelperEditorTable.IncreaseReference(DockingPaneLoaderEditorTable.decompressedStream, DockingPaneLoaderEditorTable.decompressedCapacity);
						}
					}
					OptionsEditorTable.IncreaseReference(DockingPaneLoaderEditorTable.decompressedStream, 0L);
					deflate = StreamTreeEditorTable.IncreaseReference(source, CompressionMode.Decompress);
					// Reads 1000-byte chunks until a read returns fewer than 1000. If the reads
					// come back as 1000, 1000 and 500, all three are written and the loop ends.
					bufferSize = 1000;
					buffer = GroupSettingsEditorTable.IncreaseReference(bufferSize);
					do
					{
						read = ResourceTableEditorTable.IncreaseReference(deflate, buffer, 0, bufferSize);
						if (read > 0)
						{
							ControlSettingsEditorTable.IncreaseReference(DockingPaneLoaderEditorTable.decompressedStream, buffer, 0, read);
						}
					}
					while (read >= bufferSize);
					output = DockingPaneLoaderEditorTable.decompressedStream;
				}
				// output is null only when neither flag is set and SelectionEditorTable.reason is
				// null. In that case the bytes from the current position to the end of the stream
				// are returned directly.
				if (output != null)
				{
					return ClientSettingsEditorTable.IncreaseReference(output);
				}
				raw = GroupSettingsEditorTable.IncreaseReference((int)(ViewDesignerEditorTable.IncreaseReference(stream) - SelectionContextEditorTable.IncreaseReference(stream)));
				ResourceTableEditorTable.IncreaseReference(stream, raw, 0, (int)DeviceTreeEditorTable.IncreaseReference(raw));
				return raw;
			}
			catch (Exception ex)
			{
				// Records the token, the stream and every local in declaration order with the
				// exception, then rethrows so the caller sees the original error.
				object[] values = ReferenceTypeEditorTable.IncreaseReference(25);
				values[0] = token;
				values[1] = stream;
				values[2] = source;
				values[3] = output;
				values[4] = headerIndex;
				values[5] = flags;
				values[6] = des;
				values[7] = key;
				values[8] = iv;
				values[9] = ivEmpty;
				values[10] = ivByte;
				values[11] = decryptor;
				values[12] = blockSize;
				values[13] = outputBlock;
				values[14] = inputBlock;
				values[15] = position;
				values[16] = written;
				values[17] = finalBlock;
				values[18] = deflate;
				values[19] = bufferSize;
				values[20] = read;
				values[21] = buffer;
				values[22] = raw;
				values[23] = ivBytes;
				values[24] = ivIndex;
				ErrorReport.Capture(ex, values);
				throw;
			}
		}
	}
}
