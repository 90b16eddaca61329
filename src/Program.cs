/*
 * Splits a firmware image into three files by finding a gzip header and then a CramFS signature
 * after it. Main passes the first argument to ParseInput, which checks that the file exists and
 * hands it to ParseFile. ParseFile loads the whole file into memory, searches it with
 * IndexOfPattern, and calls SplitFile only when both signatures are found. The process exits with
 * code 1 if the argument is missing, the file is not found or a signature is not found.
 */
using System;
using System.IO;

namespace MGSplit
{
	class MGSplitter
	{
		[STAThread]
		static void Main(string[] args)
		{
			ParseInput(args);
		}

		// Get an input file from command line arguments or dropped onto the executable.
		public static void ParseInput(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("Error: No filename given.\nUsage: mgsplitter [filename.ext]\n");
				Environment.Exit(1);
			}

			if (File.Exists(args[0]))
			{
				ParseFile(args[0]);
			}
			else
			{
				Console.WriteLine("Error: File " + args[0] + " not found.\n");
				Environment.Exit(1);
			}
		}



		public static void ParseFile(string sInFile)
		{
			// Both stay -1 unless found. The CramFS search never runs when gzip is missing, so the
			// exit check after the file is closed catches either failure.
			int gzipLocation = -1;
			int cramfsLocation = -1;

			// Open the input file and load it into a byte array.
			FileStream inFile = new FileStream(sInFile, FileMode.Open, FileAccess.Read);
			byte[] inByteArray = new byte[inFile.Length];
			inFile.Read(inByteArray, 0, Convert.ToInt32(inFile.Length));
			
			// These are the two signatures we are looking for.
			byte[] gzipSig = { 0x1f, 0x8b, 0x08, 0xff };
			byte[] cramfsSig = { 0x45, 0x3d, 0xCD, 0x28, 0x00, 0xff };

			// Look for the signatures.
			gzipLocation = IndexOfPattern(inByteArray, gzipSig, 0);
			if (gzipLocation == -1)
				Console.WriteLine("Gzip signature not found..");
			else
			{
				Console.WriteLine("Gzip signature found at: 0x" + gzipLocation.ToString("x2"));
                
				// Searching from the gzip offset keeps cLoc at or after gLoc, so the gzip slice
				// length in SplitFile is never negative.
				cramfsLocation = IndexOfPattern(inByteArray, cramfsSig, gzipLocation);
				if (cramfsLocation == -1)
					Console.WriteLine("Cramfs signature not found..");
				else
				{
					Console.WriteLine("CramFS signature found at: 0x" + cramfsLocation.ToString("x2"));
					SplitFile(inFile.Name, inByteArray, gzipLocation, cramfsLocation);
				}
			}
			
			inFile.Close();
			
			if ((gzipLocation == -1) | (cramfsLocation == -1))
				Environment.Exit(1);

			Console.WriteLine("All done...");
		}



		// Searches a large byte array for a set sequence of bytes starting at offset.  Returns -1 on a fail.
		public static int IndexOfPattern(byte [] byteBlock, byte [] bytePattern, int startPos)
		{
            int iCurPos = startPos;
            int i = 0;
            int blockLen = byteBlock.Length;
            int patLen = bytePattern.Length;
            int iTempPos = -1;
            // This is the last start index where the whole pattern still fits. If the pattern is
            // longer than the block, this is negative, the loop never runs and -1 is returned.
            int iLastPos = blockLen - patLen;

            while (iCurPos <= iLastPos & iTempPos == -1)
            {
                iTempPos = iCurPos;
                while (byteBlock[iCurPos++] == bytePattern[i++] & i < patLen)
                {
                }
                // The inner run stopped short of the pattern length, so the pattern index is reset
                // and the search restarts one byte past the candidate start.
                if (i != patLen)
                {
                    i = 0;
                    iCurPos = iTempPos + 1;
                    iTempPos = -1;
                }
            }
            return iTempPos;
		}



		/// <summary>
		/// Writes bytes [0,gLoc) to Boot.rom, [gLoc,cLoc) to Linux.gz and [cLoc,end) to CramFS.img
		/// in the input's folder, replacing any existing files. For example, gLoc 0x100 and cLoc
		/// 0x5000 give pieces of 256 and 0x4F00 bytes.
		/// </summary>
		public static void SplitFile(string FileName, byte[] InputFile, int gLoc, int cLoc)
		{
			FileInfo fullPath = new FileInfo(FileName);
			string dirPath = fullPath.DirectoryName;

			// *~*~*~* Create Boot File *~*~*~*
			Console.WriteLine("Splitting out \"Boot.rom\"");
			FileStream outFile1 = new FileStream(Path.Combine(dirPath, "Boot.rom"), FileMode.Create);
			outFile1.Write(InputFile, 0, gLoc);
			outFile1.Close();
			// *~*~*~* Create Gzip File *~*~*~*
			Console.WriteLine("Splitting out \"Linux.gz\"");
			FileStream outFile2 = new FileStream(Path.Combine(dirPath, "Linux.gz"), FileMode.Create);
			outFile2.Write(InputFile, gLoc, cLoc-gLoc);
			outFile2.Close();
			// *~*~*~* Create CramFS File *~*~*~*
			Console.WriteLine("Splitting out \"CramFS.img\"");
			FileStream outFile3 = new FileStream(Path.Combine(dirPath, "CramFS.img"), FileMode.Create);
			outFile3.Write(InputFile, cLoc, (InputFile.Length-cLoc));
			outFile3.Close();
		}
	}
}
