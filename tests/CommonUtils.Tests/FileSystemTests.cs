/*
 * Exercises FileSystem and ZipFileWrapper against real files created in a per-test TempFolder. The
 * tests cover copying a directory tree with and without subfolders, hashing a file, and replacing
 * text in place. They also read a certificate from three containers: a DER .cer file, a CMS
 * SignedData file, and a PE file patched to carry that SignedData as an appended certificate
 * table. The zip test creates archives with and without the base folder name, extracts one and
 * lists the other.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CommonUtils.OsFiles;
using Xunit;

namespace CommonUtils.Tests
{
    public class FileSystemTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own FileSystem
        /// and no state carries over between tests.
        /// </summary>
        private readonly FileSystem _fileSystem = new(new DirectoryInfoWrapper());

        [Fact]
        public void DirectoryCopy_CopiesSubfoldersOnlyWhenAsked()
        {
            using var temp = new TempFolder();
            temp.File("src/a.txt", "a");
            temp.File("src/sub/b.txt", "b");

            // The last argument controls recursion. Here flat receives only a.txt, while deep also
            // receives sub/b.txt.
            _fileSystem.DirectoryCopy(temp.File("src"), temp.File("flat"), false);
            _fileSystem.DirectoryCopy(temp.File("src"), temp.File("deep"), true);

            Assert.Equal("a", File.ReadAllText(temp.File("flat/a.txt")));
            Assert.False(Directory.Exists(temp.File("flat/sub")));
            Assert.Equal("b", File.ReadAllText(temp.File("deep/sub/b.txt")));
            // A source directory that does not exist throws DirectoryNotFoundException; the
            // destination path is irrelevant here.
            Assert.Throws<DirectoryNotFoundException>(() => _fileSystem.DirectoryCopy(temp.File("none"), temp.File("x"), true));
        }

        [Fact]
        public void CalculateSHA384_IsTheLowerCaseHexDigest()
        {
            using var temp = new TempFolder();
            // The expected value is 96 lowercase hex characters, since 384 bits at 4 bits per hex
            // digit gives 96. It is the digest of the three-byte file content abc.
            Assert.Equal("cb00753f45a35e8bb5a03d699ac65007272c32ab0eded1631a8b605a43ff5bed8086072ba1e7cc2358baeca134c825a7",
                _fileSystem.CalculateSHA384(temp.File("abc.txt", "abc")));
        }

        [Fact]
        public void ReplaceStringInFile_ReplacesInEveryLine()
        {
            using var temp = new TempFolder();
            var path = temp.File("a.inf", "DriverVer = 1\r\nkeep\r\nDriverVer = 2\r\n");
            // True means replacements were made. The exact comparison shows that every occurrence
            // on every line changes while the CRLF line endings survive. A file that does not
            // exist returns false instead of throwing.
            Assert.True(_fileSystem.ReplaceStringInFile(path, "DriverVer", "Version"));
            Assert.Equal("Version = 1\r\nkeep\r\nVersion = 2\r\n", File.ReadAllText(path));
            Assert.False(_fileSystem.ReplaceStringInFile(temp.File("missing"), "a", "b"));
        }

        [Fact]
        public void GetCertificate_ReadsCertificateFilesAndSignedFiles()
        {
            using var temp = new TempFolder();
            using var key = RSA.Create(2048);
            // The self-signed certificate is valid from one day before now to one day after, so
            // its validity window always covers the test run.
            var request = new CertificateRequest("CN=CommonUtils Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

            var cerPath = temp.File("test.cer");
            File.WriteAllBytes(cerPath, certificate.Export(X509ContentType.Cert));
            // The SignedData over three bytes embeds only the signer's certificate. The same
            // encoding is written as the .p7s file and reused below as the Authenticode payload.
            var signed = new SignedCms(new ContentInfo(new byte[] { 1, 2, 3 }));
            signed.ComputeSignature(new CmsSigner(certificate) { IncludeOption = X509IncludeOption.EndCertOnly });
            var signedPath = temp.File("test.p7s");
            File.WriteAllBytes(signedPath, signed.Encode());

            // Both a bare certificate file and a PKCS#7 file must resolve to the same certificate,
            // compared by thumbprint.
            Assert.Equal(certificate.Thumbprint, _fileSystem.GetCertificate(cerPath).Thumbprint);
            Assert.Equal(certificate.Thumbprint, _fileSystem.GetCertificate(signedPath).Thumbprint);

            // A program signed the Authenticode way: the PKCS#7 data in a WIN_CERTIFICATE appended
            // to the file and named by the certificate table entry of the PE header.
            var program = File.ReadAllBytes(typeof(FileSystem).Assembly.Location);
            var pkcs7 = signed.Encode();
            // The WIN_CERTIFICATE header is an Int32 total length (8 header bytes plus the
            // payload) followed by the revision and type words, written together as 0x00020200.
            // The PKCS#7 bytes follow at offset 8.
            var winCertificate = new byte[8 + pkcs7.Length];
            BitConverter.GetBytes(winCertificate.Length).CopyTo(winCertificate, 0);
            BitConverter.GetBytes(0x00020200).CopyTo(winCertificate, 4);
            pkcs7.CopyTo(winCertificate, 8);
            // The Int32 at 0x3C is the offset of the PE signature. Skipping the 4-byte signature
            // and the 20-byte COFF header lands on the optional header, whose first UInt16 is the
            // magic.
            int optionalHeader = BitConverter.ToInt32(program, 0x3C) + 24;
            // Magic 0x20B marks PE32+, whose data directories start 112 bytes into the optional
            // header instead of 96. The certificate table is directory index 4, and each entry is
            // 8 bytes, so it lies 32 bytes further on.
            int certificateEntry = optionalHeader + (BitConverter.ToUInt16(program, optionalHeader) == 0x20B ? 112 : 96) + 4 * 8;
            // The certificate table holds a file offset rather than an RVA. Writing the current
            // file length works because the block is appended exactly there below. The entry's
            // second field is the block size.
            BitConverter.GetBytes(program.Length).CopyTo(program, certificateEntry);
            BitConverter.GetBytes(winCertificate.Length).CopyTo(program, certificateEntry + 4);
            var programPath = temp.File("signed.exe");
            File.WriteAllBytes(programPath, program);
            using (var stream = new FileStream(programPath, FileMode.Append)) stream.Write(winCertificate);
            Assert.Equal(certificate.Thumbprint, _fileSystem.GetCertificate(programPath).Thumbprint);
        }

        [Fact]
        public void ZipFileWrapper_CreatesOpensAndExtracts()
        {
            using var temp = new TempFolder();
            temp.File("src/sub/a.txt", "zipped");
            var zip = new ZipFileWrapper();

            zip.CreateFromDirectory(temp.File("src"), temp.File("a.zip"));
            // The extra arguments make b.zip keep the base folder name, so its entries start with
            // src/. a.zip stores sub/a.txt at its root, which is why extraction yields
            // out/sub/a.txt.
            zip.CreateFromDirectory(temp.File("src"), temp.File("b.zip"), CompressionLevel.Fastest, true);
            zip.ExtractToDirectory(temp.File("a.zip"), temp.File("out"));

            Assert.Equal("zipped", File.ReadAllText(temp.File("out/sub/a.txt")));
            using var archive = zip.Open(temp.File("b.zip"), ZipArchiveMode.Read);
            Assert.Contains(archive.Entries, e => e.FullName == "src/sub/a.txt");
        }
    }
}
