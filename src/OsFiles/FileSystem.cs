/*
 * Wraps file, directory, hashing, process-path and certificate operations behind IFileSystem,
 * mostly as virtual one-line calls into System.IO that subclasses can override. DirectoryCopy
 * walks the source through the injected directory wrapper and recurses into subfolders.
 * ReplaceStringInFile rewrites a text file line by line and reports failure as false instead of
 * throwing. GetCertificate reads a certificate file directly, or else takes the signer certificate
 * from a PKCS#7 blob or from a signed program's certificate table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text.RegularExpressions;
using CommonUtils.OsDebugLog;
using System.Security.Cryptography.X509Certificates;

namespace CommonUtils.OsFiles
{
	public class FileSystem : IFileSystem
	{
		private IDirectoryInfoWrapper _directoryInfoWrapper;

		/// <summary>
		/// Returns the INF folder under SystemRoot, or null when that variable is unset.
		/// </summary>
		public virtual string PublishedINFsPath {
			get {
				string systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
				if (systemRoot == null) {
					return null;
				}
				return Path.Combine(systemRoot, "INF");
			}
		}

		public FileSystem(IDirectoryInfoWrapper directoryInfoWrapper)
		{
			_directoryInfoWrapper = directoryInfoWrapper;
		}

		/// <summary>
		/// Returns the digest as 96 lowercase hex digits (48 bytes) with BitConverter's dashes
		/// removed, so "AB-0F" becomes "ab0f".
		/// </summary>
		public virtual string CalculateSHA384(string filename)
		{
			using SHA384 sha384 = SHA384.Create();
			using FileStream fileStream = File.OpenRead(filename);
			return BitConverter.ToString(sha384.ComputeHash(fileStream)).Replace("-", "").ToLowerInvariant();
		}

		public virtual DirectoryInfo CreateDirectory(string path)
		{
			return Directory.CreateDirectory(path);
		}

		public virtual void DeleteDirectory(string path, bool recursive)
		{
			Directory.Delete(path, recursive);
		}

		public virtual void DeleteFile(string path)
		{
			File.Delete(path);
		}

		/// <summary>
		/// Subfolder and file lists are read into locals before recursing because each recursive
		/// call re-Inits the same shared wrapper. Existing destination files are overwritten, and
		/// with copySubDirs false only top-level files are copied. Listing subfolders before
		/// creating the destination also keeps a destination inside the source out of this level's
		/// list.
		/// </summary>
		public virtual void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
		{
			_directoryInfoWrapper.Init(sourceDirName);
			if (!_directoryInfoWrapper.Exists())
			{
				throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
			}
			DirectoryInfo[] directories = _directoryInfoWrapper.GetDirectories();
			if (!Directory.Exists(destDirName))
			{
				Directory.CreateDirectory(destDirName);
			}
			FileInfo[] files = _directoryInfoWrapper.GetFiles();
			foreach (FileInfo fileInfo in files)
			{
				string destFileName = Path.Combine(destDirName, fileInfo.Name);
				fileInfo.CopyTo(destFileName, overwrite: true);
			}
			if (copySubDirs)
			{
				foreach (DirectoryInfo directoryInfo in directories)
				{
					string destSubDirName = Path.Combine(destDirName, directoryInfo.Name);
					DirectoryCopy(directoryInfo.FullName, destSubDirName, copySubDirs);
				}
			}
		}

		public virtual bool DirectoryExists(string path)
		{
			return Directory.Exists(path);
		}

		public virtual void FileCopy(string sourceFileName, string destFileName, bool overwrite)
		{
			File.Copy(sourceFileName, destFileName, overwrite);
		}

		/// <summary>
		/// With close false the caller owns the open stream and must dispose it; with close true
		/// the returned stream is already closed.
		/// </summary>
		public virtual FileStream FileCreate(string path, bool close = false)
		{
			FileStream fileStream = File.Create(path);
			if (close)
			{
				fileStream.Close();
			}
			return fileStream;
		}

		public virtual bool FileExists(string path)
		{
			return File.Exists(path);
		}

		public virtual byte[] FileReadAllBytes(string path)
		{
			return File.ReadAllBytes(path);
		}

		public virtual string FileReadAllText(string path)
		{
			return File.ReadAllText(path);
		}

		public virtual void FileWriteAllBytes(string path, byte[] bytes)
		{
			File.WriteAllBytes(path, bytes);
		}

		public virtual string[] GetFilesFromDirectory(string path, string searchPattern, SearchOption searchOption)
		{
			return Directory.GetFiles(path, searchPattern, searchOption);
		}

		public virtual Uri GetUri(string path)
		{
			return new Uri(path);
		}

		/// <summary>
		/// Replaces every occurrence line by line, splitting and rejoining on CRLF, so search text
		/// spanning a line break is not found. Any failure is logged and returns false; for
		/// example, an empty search matches every line, Replace then throws, and the result is
		/// false.
		/// </summary>
		public virtual bool ReplaceStringInFile(string filename, string search, string replace)
		{
			try
			{
				string[] lines = Regex.Split(File.ReadAllText(filename), "\r\n");
				for (int i = 0; i < lines.Length; i++)
				{
					if (lines[i].Contains(search))
					{
						lines[i] = lines[i].Replace(search, replace);
					}
				}
				File.WriteAllText(filename, string.Join("\r\n", lines));
			}
			catch (Exception e)
			{
				Logger.Instance.Log(LogLevel.Error, e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Throws when no process has that id or its main module can't be read; nothing is caught
		/// here.
		/// </summary>
		public string GetProcessFilePath(int processId)
		{
			using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId);
			return process.MainModule.FileName;
		}

		/// <summary>
		/// Loads the certificate a certificate file holds, else the signer's certificate of a PKCS#7
		/// signed file or of an Authenticode-signed program.
		/// </summary>
		public X509Certificate2 GetCertificate(string path)
		{
			byte[] data = File.ReadAllBytes(path);
			try
			{
				// Data that isn't a certificate file throws CryptographicException and falls
				// through to the signature path.
				return X509CertificateLoader.LoadCertificate(data);
			}
			catch (CryptographicException)
			{
				SignedCms signedCms = new SignedCms();
				signedCms.Decode(GetSignature(data));
				// Only the first signer's certificate is returned; a signature with no signers
				// throws here.
				return signedCms.SignerInfos[0].Certificate;
			}
		}

		/// <summary>
		/// A program keeps its signature in the PE certificate table, as a WIN_CERTIFICATE: its length,
		/// two more header fields, then the PKCS#7 data. Any other file is taken to be PKCS#7 itself.
		/// </summary>
		private static byte[] GetSignature(byte[] data)
		{
			// Anything not starting with the MZ executable marker is returned unchanged and
			// treated as PKCS#7.
			if (data.Length < 2 || data[0] != 'M' || data[1] != 'Z')
			{
				return data;
			}
			using PEReader peReader = new PEReader(new MemoryStream(data));
			// For the certificate table this directory entry holds a file offset rather than a
			// memory address, so it indexes data directly.
			int offset = peReader.PEHeaders.PEHeader.CertificateTableDirectory.RelativeVirtualAddress;
			// The length read at the offset counts the 8 header bytes, so a length of 1000 yields
			// the 992 PKCS#7 bytes starting at offset + 8; only the first entry is read.
			return data.AsSpan(offset + 8, BitConverter.ToInt32(data, offset) - 8).ToArray();
		}


	}
}
