/*
 * Tests the splitter end to end: each test writes a zero-filled image with signature bytes at
 * chosen offsets, runs the program on it, then checks exit code, console text and files. Images
 * and outputs share the field's folder, which Dispose deletes afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MGSplit.Tests
{
	// Runs the built mgsplitter.dll as a child process, the way a user starts it, each test in a
	// fresh temporary folder.
	public class MGSplitterTests : IDisposable
	{
		static readonly byte[] GzipSig = { 0x1f, 0x8b, 0x08, 0xff };
		static readonly byte[] CramfsSig = { 0x45, 0x3d, 0xCD, 0x28, 0x00, 0xff };
		static readonly string[] Outputs = { "Boot.rom", "Linux.gz", "CramFS.img" };

		/// <summary>
		/// xUnit builds one instance per test, so each test gets its own folder.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory("mgsplitter").FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		static (int ExitCode, string Output) Run(params string[] args)
		{
			// Working directory is the build folder, so outputs found in dir show the program
			// writes beside the image.
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mgsplitter.dll"));
			foreach (string arg in args)
				start.ArgumentList.Add(arg);
			using Process process = Process.Start(start);
			// Reading all output before WaitForExit keeps a full pipe from blocking the child.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return (process.ExitCode, output);
		}

		string WriteImage(int length, params (int Offset, byte[] Bytes)[] parts)
		{
			// Bytes not covered by a part stay zero; later parts overwrite earlier ones.
			byte[] image = new byte[length];
			foreach (var part in parts)
				part.Bytes.CopyTo(image, part.Offset);
			// Fixed name, so a second call in one test replaces the first image.
			string path = Path.Combine(dir, "image.bin");
			File.WriteAllBytes(path, image);
			return path;
		}

		[Fact]
		public void SplitsImageIntoThreeFilesInItsFolder()
		{
			// A stray 0x1f just before the gzip signature makes the search restart one byte on.
			string image = WriteImage(0x400000, (0x3FFF, new byte[] { 0x1f }), (0x4000, GzipSig), (0x90000, CramfsSig));
			// This 0x10000-byte file must end as 0x4000 bytes, so outputs overwrite existing
			// files.
			File.WriteAllBytes(Path.Combine(dir, "Boot.rom"), new byte[0x10000]);

			var (exitCode, output) = Run(image);

			Assert.Equal(0, exitCode);
			Assert.Contains("Gzip signature found at: 0x4000", output);
			Assert.Contains("CramFS signature found at: 0x90000", output);
			Assert.Contains("All done...", output);
			byte[][] parts = Outputs.Select(name => File.ReadAllBytes(Path.Combine(dir, name))).ToArray();
			// Sizes follow the offsets: 0x4000, then 0x90000-0x4000 = 0x8C000, then
			// 0x400000-0x90000 = 0x370000.
			Assert.Equal(new[] { 0x4000, 0x8C000, 0x370000 }, parts.Select(part => part.Length));
			// Joined in order, the parts reproduce the image byte for byte.
			Assert.Equal(File.ReadAllBytes(image), parts.SelectMany(part => part));
		}

		[Fact]
		public void ReportsMissingSignatureAndWritesNoFile()
		{
			var (exitCode, output) = Run(WriteImage(0x1000, (0x100, GzipSig)));
			Assert.Equal(1, exitCode);
			Assert.Contains("Cramfs signature not found..", output);
			Assert.DoesNotContain("All done...", output);
			Assert.All(Outputs, name => Assert.False(File.Exists(Path.Combine(dir, name))));

			// A file shorter than the gzip signature cannot hold it.
			(exitCode, output) = Run(WriteImage(3));
			Assert.Equal(1, exitCode);
			Assert.Contains("Gzip signature not found..", output);
		}

		[Fact]
		public void RefusesBadArguments()
		{
			var (exitCode, output) = Run();
			Assert.Equal(1, exitCode);
			Assert.Contains("Usage: mgsplitter [filename.ext]", output);

			(exitCode, output) = Run(Path.Combine(dir, "missing.bin"));
			Assert.Equal(1, exitCode);
			Assert.Contains("not found", output);
		}
	}
}
