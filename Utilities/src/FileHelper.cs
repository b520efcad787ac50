/*
 * Static helpers for checking files, comparing write times, deleting files, cleaning file names,
 * and reading or writing text in a detected or chosen encoding. Reads detect the encoding first:
 * ReadFile and ReadStream call GetEncodingFromFile or GetEncodingFromStream, which look for a byte
 * order mark in the first four bytes, and then a StreamReader decodes the content. Writes go
 * through WriteFile, which turns an optional encoding name into an Encoding through GetEncoding.
 * No state is shared, since every method is static.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;
using Utilities.Logging;

namespace Utilities
{
	public class FileHelper
	{
		/// <summary>
		/// Discards the reason text and keeps only the yes or no answer.
		/// </summary>
		public static bool IsFileAndExists(string filePath)
		{
			return IsFileAndExists(filePath, out _);
		}

		/// <summary>
		/// Returns true with reason left null only for an existing path that is not a directory. On
		/// every false result, reason holds a short text, and exceptions from the checks are turned
		/// into reasons instead of being thrown.
		/// </summary>
		public static bool IsFileAndExists(string filePath, out string reason)
		{
			reason = null;
			if (string.IsNullOrWhiteSpace(filePath))
			{
				reason = "Path is null or empty";
				return false;
			}

			try
			{
				if (!File.Exists(filePath))
				{
					// File.Exists is false for a directory, so Directory.Exists tells the two
					// failure texts apart.
					reason = Directory.Exists(filePath) ? "Path is a directory" : "File does not exist";
					return false;
				}

				var attributes = File.GetAttributes(filePath);
				if (attributes.HasFlag(System.IO.FileAttributes.Directory))
				{
					reason = "Path is a directory";
					return false;
				}

				return true;
			}
			catch (UnauthorizedAccessException)
			{
				reason = "Access denied";
				return false;
			}
			catch (PathTooLongException)
			{
				reason = "Path is too long";
				return false;
			}
			catch (Exception ex)
			{
				reason = $"Error: {ex.Message}";
				return false;
			}
		}


		/// <summary>
		/// A missing file counts as DateTime.MinValue, so if only the second file exists its time
		/// wins, and if neither exists the result is MinValue.
		/// </summary>
		public static DateTime GetLastWriteTime(string firstFilePath, string secondFilePath)
		{
			var returnDate = DateTime.MinValue;
			var compareDate = DateTime.MinValue;
			if (File.Exists(firstFilePath))
			{
				returnDate = File.GetLastWriteTime(firstFilePath);
			}
			if (File.Exists(secondFilePath))
			{
				compareDate = File.GetLastWriteTime(secondFilePath);
			}
			return returnDate >= compareDate ? returnDate : compareDate;
		}

		/// <summary>
		/// A missing path yields DateTime.MinValue, the same value the two-file overload uses for a
		/// missing file.
		/// </summary>
		public static DateTime GetLastWriteTime(string filePath)
		{
			if (!File.Exists(filePath))
			{
				return DateTime.MinValue;
			}

			return File.GetLastWriteTime(filePath);
		}

		/// <summary>
		/// Does nothing when the file is missing, so repeated calls are harmless.
		/// </summary>
		public static void DeleteFile(string filePath)
		{
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}
		}

		public static string SanitizeFileName( string input )
		{
			// Entferne ungültige Dateinamenzeichen durch ein Alternativzeichen
			if (string.IsNullOrEmpty(input)) { return input; }
			// Any character in either the file name set or the path invalid set becomes '_', so
			// "a/b" becomes "a_b". Both sets depend on the platform, so the same input can come
			// out differently on Windows and Unix.
			char[] invalidChars = System.IO.Path.GetInvalidFileNameChars().Union(System.IO.Path.GetInvalidPathChars()).Distinct().ToArray();
			var sb = new StringBuilder(input.Length);
			foreach (var c in input)
			{
				sb.Append(invalidChars.Contains(c) ? '_' : c);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Returns an empty string for a missing file. Otherwise GetEncodingFromFile opens the file
		/// once to probe it, and its result is passed to the reader.
		/// </summary>
		public static string ReadFile(string FilePath)
		{
			string ContentString = string.Empty;
			if (File.Exists(FilePath))
			{
				using (StreamReader ReadEncoding = new StreamReader(FilePath, FileHelper.GetEncodingFromFile(FilePath)))
				{
					ContentString = ReadEncoding.ReadToEnd();
				}
			}
			return ContentString;
		}

		public static string ReadStream(Stream stream)
		{
			string ContentString = string.Empty;
			if (stream != null)
			{
				// GetEncodingFromStream rewinds to position 0, so the reader decodes from the
				// first byte whatever the caller's position was. Disposing the reader also closes
				// the caller's stream.
				using (StreamReader ReadEncoding = new StreamReader(stream, FileHelper.GetEncodingFromStream(stream)))
				{
					ContentString = ReadEncoding.ReadToEnd();
				}
			}
			return ContentString;
		}

		/// <summary>
		/// Only the file name is sanitized, so "x/y.txt" is written as "x_y.txt" directly inside
		/// FolderPath rather than into a subfolder.
		/// </summary>
		public static void WriteFile(string FolderPath, string FileName, string Content, string encoding = null)
		{
			string filename = FileHelper.SanitizeFileName(FileName);
			FileHelper.WriteFile(Path.Combine(FolderPath, filename), Content, encoding);
		}

		/// <summary>
		/// An existing file is truncated and overwritten. Otherwise a missing parent folder is
		/// created and then the file itself. Any failure, including an unknown encoding name, is
		/// logged at debug level together with its inner message and then rethrown.
		/// </summary>
		public static void WriteFile(string FilePath, string Content, string encoding = null)
		{
			try
			{
				// Used when encoding is null or empty: UTF-8 without a byte order mark.
				Encoding write_encoding = new UTF8Encoding(false);
				if (!string.IsNullOrEmpty(encoding))
				{
					write_encoding = FileHelper.GetEncoding(encoding);
				}

				if (File.Exists(FilePath))
				{
					using (FileStream fs = new FileStream(FilePath, FileMode.Truncate))
					{
						using (StreamWriter writer = new StreamWriter(fs, write_encoding))
						{
							writer.Write(Content);
						}
					}
				}
				else
				{
					FileInfo file_info = new FileInfo(FilePath);
					if (!Directory.Exists(file_info.DirectoryName))
					{
						Directory.CreateDirectory(file_info.DirectoryName);
					}
					using (FileStream fs = new FileStream(FilePath, FileMode.CreateNew))
					{
						using (StreamWriter writer = new StreamWriter(fs, write_encoding))
						{
							writer.Write(Content);
						}
					}
				}
			}
			catch (Exception e)
			{
				string exception = string.Empty;
				string innerException = string.Empty;
				if (e != null)
				{
					if (!string.IsNullOrEmpty(e.Message))
					{
						exception = e.Message;
					}
					if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message))
					{
						innerException = e.InnerException.Message;
					}
				}
				LogHelper.Debug($"{exception}{Environment.NewLine}{innerException}");
				throw e;
			}
		}

		// https://stackoverflow.com/questions/3825390/effective-way-to-find-any-files-encoding
		public static Encoding GetEncodingFromFile(string filename)
		{
			// Read the BOM
			Encoding file_encoding = Encoding.GetEncoding(28591); // latin1;
			var byteOrderMark = new byte[4];
			using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read))
			{
				file.Read(byteOrderMark, 0, 4);
			}

			// Analyze the BOM
			if (byteOrderMark[0] == 0x2b && byteOrderMark[1] == 0x2f && byteOrderMark[2] == 0x76) //UTF7
			{
				return Encoding.UTF7;
			}
			else if (byteOrderMark[0] == 0xef && byteOrderMark[1] == 0xbb && byteOrderMark[2] == 0xbf) //UTF8
			{
				return Encoding.UTF8;
			}
			else if (byteOrderMark[0] == 0xff && byteOrderMark[1] == 0xfe && byteOrderMark[2] == 0 && byteOrderMark[3] == 0) //UTF-32LE 
			{
				return Encoding.UTF32; //UTF-32LE
			}
			else if (byteOrderMark[0] == 0xff && byteOrderMark[1] == 0xfe) //UTF-16LE
			{
				// Reached only when FF FE is not followed by two zero bytes, because the UTF-32LE
				// branch above takes that case. FF FE 00 00 returns UTF-32, while FF FE 41 00 ends
				// here.
				return Encoding.Unicode; //UTF-16LE
			}
			else if (byteOrderMark[0] == 0xfe && byteOrderMark[1] == 0xff) //UTF-16BE
			{
				return Encoding.BigEndianUnicode; //UTF-16BE
			}
			else if (byteOrderMark[0] == 0 && byteOrderMark[1] == 0 && byteOrderMark[2] == 0xfe && byteOrderMark[3] == 0xff) //UTF-32BE
			{
				return new UTF32Encoding(true, true);
			}
			else
			{
				// Without a recognized mark, the path and the latin1 encoding go to
				// TextFileEncodingDetector.DetectTextFileEncoding, and its result is returned as
				// it is.
				return TextFileEncodingDetector.DetectTextFileEncoding(filename, file_encoding);
			}
		}

		// https://stackoverflow.com/questions/3825390/effective-way-to-find-any-files-encoding
		public static Encoding GetEncodingFromStream(Stream stream)
		{
			// Read the BOM
			Encoding file_encoding = Encoding.GetEncoding(28591); // latin1;
			var byteOrderMark = new byte[4];
			// Needs a seekable stream. The mark is read from position 0, and the position is reset
			// afterwards so the caller reads the full content.
			stream.Seek(0, SeekOrigin.Begin);
			// pos is the number of bytes actually read, and each test below requires enough bytes
			// for its mark. Zeros left in the buffer by a short stream therefore never match, so a
			// two-byte FF FE stream is UTF-16LE, not UTF-32LE.
			var pos = stream.Read(byteOrderMark, 0, 4);
			stream.Seek(0, SeekOrigin.Begin);

			// Analyze the BOM
			if (pos >= 3 && byteOrderMark[0] == 0x2b && byteOrderMark[1] == 0x2f && byteOrderMark[2] == 0x76) //UTF7
			{
				return Encoding.UTF7;
			}
			else if (pos >= 3 && byteOrderMark[0] == 0xef && byteOrderMark[1] == 0xbb && byteOrderMark[2] == 0xbf) //UTF8
			{
				return Encoding.UTF8;
			}
			else if(pos >= 4 && byteOrderMark[0] == 0xff && byteOrderMark[1] == 0xfe && byteOrderMark[2] == 0 && byteOrderMark[3] == 0) //UTF-32LE 
			{
				return Encoding.UTF32; //UTF-32LE
			}
			else if(pos >= 2 && byteOrderMark[0] == 0xff && byteOrderMark[1] == 0xfe) //UTF-16LE
			{
				return Encoding.Unicode; //UTF-16LE
			} 
			else if(pos >= 2 && byteOrderMark[0] == 0xfe && byteOrderMark[1] == 0xff) //UTF-16BE
			{
				return Encoding.BigEndianUnicode; //UTF-16BE
			} 
			else if (pos >= 4 && byteOrderMark[0] == 0x00 && byteOrderMark[1] == 0x00 && byteOrderMark[2] == 0xfe && byteOrderMark[3] == 0xff) //UTF-32BE
			{ 
				return new UTF32Encoding(true, true); 
			}
			else
			{
				// No content analysis happens here: a stream without a recognized mark is decoded
				// as latin1.
				return file_encoding;
			}
		}

		/// <summary>
		/// Names that GetEncoding accepts, matched without regard to case. UTF8 and UTF8BOM differ
		/// only in whether a byte order mark is written.
		/// </summary>
		public enum SupportedEncoding
		{
			ASCII,
			UNICODE,
			UTF7,
			UTF8,
			UTF8BOM,
			UTF32
		}

		public static Encoding GetEncoding( string encoding )
		{
			try
			{
				// Enum.TryParse also accepts numeric text. "3" selects UTF8, while an undefined
				// number such as "42" parses but reaches the default branch and throws
				// ArgumentOutOfRangeException.
				if (Enum.TryParse(encoding, true, out SupportedEncoding enc))
				{
					switch (enc)
					{
						case SupportedEncoding.ASCII:
							return Encoding.ASCII;
						case SupportedEncoding.UNICODE:
							return Encoding.Unicode;
						case SupportedEncoding.UTF7:
							return Encoding.UTF7;
						case SupportedEncoding.UTF8:
							return new UTF8Encoding(false);
						case SupportedEncoding.UTF8BOM:
							return new UTF8Encoding(true);
						case SupportedEncoding.UTF32:
							return Encoding.UTF32;
						default:
							throw new ArgumentOutOfRangeException($"Die Encoding '{encoding}' wird nicht unterstützt.");
					}
				}
				else
				{
					// Text that is neither a member name nor a number fails to parse and throws
					// ArgumentException.
					throw new ArgumentException($"Ungültige Encoding: {encoding}");
				}
			}
			catch (Exception ex)
			{
				// Every failure is written to the console and rethrown unchanged, so callers such
				// as WriteFile still receive the exception.
				Console.WriteLine("Fehler beim Ermitteln der Encoding: " + ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Returns the text after the last dot of the path in upper case.
		/// </summary>
		/// <param name="path">The source string</param>
		/// <returns>The formatted string</returns>
		public static string GetFileExtensionFromPath(string path)
		{
			// Takes everything after the last dot, so "archive.tar.gz" gives "gz", which the steps
			// below turn into "GZ".
			string fileExt = path.Substring(path.LastIndexOf(".") + 1);
			fileExt = fileExt.Substring(0, fileExt.Length);
			char[] value = fileExt.ToCharArray();
			value[0] = char.ToUpper(value[0]);
			fileExt = new string(value);
			fileExt = fileExt.ToUpper();
			return fileExt;
		}
	}
}
