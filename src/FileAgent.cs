using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Minomex.Editor
{	
	/// <summary>
	/// Interface for accessing files
	/// </summary>
	internal class FileAgent
	{
		private ArrayList lines = new ArrayList();
		/// <summary>
		/// Stays ASCII until a file is loaded.
		/// </summary>
		private Encoding encoding = Encoding.ASCII;
		
		public FileAgent()
		{
		}
		
		///<summary>Loads source code into 'codeBase' and resolves encoding for later save operations</summary>
		public FileAgent(string filePath)
		{
			LoadFile(filePath);
		}

		///<summary>Loads file into memory for later use</summary>
		public void LoadFile(string filePath)
		{
			// The detected encoding is only reported through GetEncoding. StreamReader does its
			// own byte-order-mark detection when reading.
			ResolveEncoding(filePath);
			StreamReader sr = new StreamReader(filePath);
			lines.Clear();
			string line = string.Empty;
			// ReadLine strips CR and LF, so stored lines hold no terminators, and a final newline
			// adds no empty line.
			while((line = sr.ReadLine())!=null)
			{
				lines.Add(line);
			}
			sr.Close();
		}
				
		private void ResolveEncoding(string filePath)
		{
			// FileMode.Open throws for a missing file before lines are cleared, so a failed load
			// keeps the old content. Reading only, a read-only or shared file opens too.
			FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
			byte[] byteOrderMark = new byte[3];
			int bytesRead = fs.Read (byteOrderMark, 0, 3);
			fs.Close();
			// clearly ansii, no size to determine encoding
			if (bytesRead < 2)
				encoding = Encoding.ASCII;
			else if (byteOrderMark[0] == 0xff && byteOrderMark[1] == 0xfe)
				encoding = Encoding.Unicode;
			else if (byteOrderMark[0] == 0xfe && byteOrderMark[1] == 0xff)
				encoding = Encoding.BigEndianUnicode;
			else if (byteOrderMark[0] == 0xef && byteOrderMark[1] == 0xbb && byteOrderMark[2] == 0xbf)
				encoding = Encoding.UTF8;
			else // ansii or mime encoding etc.. not supported
				encoding = Encoding.ASCII;
		}
		
		///<summary>The encoding used when loading this file</summary>
		public Encoding GetEncoding()
		{
			return encoding;
		}

		///<summary>Range check the call</summary>
		public string[] GetLines(int startIndex, int length)
		{
			int totalLines = lines.Count;
			
			// An out-of-range start gives an empty array instead of throwing.
			if (startIndex < 0 || startIndex >= totalLines)
			{
				return new string[0];
			}

			// The count is clipped to the lines left: 10 lines, start 8 and length 5 return 2.
			int visibleLines = Math.Min (length, totalLines - startIndex);
			string [] ret = new string[visibleLines];
			for (int n = 0; n < visibleLines; n++)
			{
				ret[n] = (string)lines[startIndex + n];
			}

			return ret;
		}
		
		public string GetLine(int index)
		{
			// No range check here; a bad index throws ArgumentOutOfRangeException from ArrayList.
			return (string)lines[index];
		}

		public int TotalLines
		{
			get{ return lines.Count; }
		}

		public void SetLine(int index, string line)
		{
			lines[index] = line;
		}

		public void InsertLine(int index, string line)
		{
			lines.Insert(index, line);
		}

		public void RemoveLine(int index)
		{
			lines.RemoveAt(index);
		}

		public void SetLines(string[] theLines)
		{
			// The array's contents go into a new list, so later changes to theLines are not seen.
			lines = new ArrayList(theLines);
		}
	}
}
