/*
 * Keeps timestamped log lines in a memory buffer and appends them to one text file per day under a
 * base folder. Each Add call formats a line, switches to a new daily file when the date changes,
 * and writes to disk when asked, when the type is ERROR, or when the buffer passes 100 characters.
 * It then passes the line to any RaiseMsg subscribers. Flush appends the buffer to the current
 * file and empties it, and ToString reads that file back.
 */
using System;
using Microsoft.VisualBasic;
using System.IO;
using System.Data;
using System.Text;
using System.Runtime;
using System.Collections.Generic;
namespace SydaTia
{
	public class SydaTia
	{
		/// <summary>
		/// Handlers get the formatted timestamp, the parsed type and the raw message text.
		/// </summary>
		public delegate void RaiseMsgEventHandler(string time, ETYPE gubun, string msg);
		private FileInfo file;
		private StringBuilder buffer;
		private DataTable Datatable;
		private RaiseMsgEventHandler RaiseMsgEvent;
		public event RaiseMsgEventHandler RaiseMsg
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				RaiseMsgEvent = (RaiseMsgEventHandler)System.Delegate.Combine(RaiseMsgEvent, value);
			}
			
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				RaiseMsgEvent = (RaiseMsgEventHandler)System.Delegate.Remove(RaiseMsgEvent, value);
			}
		}
		
		private string setdate = "";
		public DateTime FlushTime = DateAndTime.Now;
		private string _BaseDirectory;
		public string BaseDirectory
		{
			get
			{
				return _BaseDirectory;
			}
			set
			{
				_BaseDirectory = value;
			}
		}
		
		public string GetBuffer()
		{
			return buffer.ToString();
		}
		
		public enum ETYPE
		{
			STARTUP , 
			SHUTDOWN , 
			ERROR , 
			NORMAL , 
			TCP , 
			KEYBOARD , 
			MOUSE , 
			PROCESS , 
			USERCONTROL , 
			BARCODE , 
			VISION , 
			PRINTER , 
			OCR , 
			OCRERROR , 
			MOTION , 
			SQL , 
			RS232
		}
		
		// DECLARE
		/// <summary>
		/// 로그 초기화.
		/// </summary>
		/// <param name="BaseDir">기본폴더. 기본값 ""</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
		public SydaTia(string BaseDir = "")
		{
			// An empty argument selects a "log" folder next to the application.
			if (Strings.StrComp(BaseDir, "", CompareMethod.Binary) == 0)
			{
				BaseDir = My.MyProject.Application.Info.DirectoryPath + "\\log";
			}
			BaseDirectory = BaseDir;
			
			setdate = DateAndTime.Now.ToString("yyMMdd");
			
			
			// The file name is the yyMMdd date string followed by .txt.
			file = new FileInfo(BaseDirectory + "\\" + setdate + ".txt");
			
			if (! file.Directory.Exists)
			{
				file.Directory.Create();
			}
			buffer = new StringBuilder();
			
			Datatable = new DataTable();
			Datatable.Columns.Add("시간");
			Datatable.Columns.Add("형태");
			Datatable.Columns.Add("메세지");
		}
		public void Add(string bodymsg, bool autof = false)
		{
			Add(ETYPE.NORMAL, bodymsg, autof);
		}
		public void Add(ETYPE TYPE, string bodymsg, bool autof = false)
		{
			Add(TYPE.ToString(), bodymsg, autof);
		}
		
		public void Add(string TYPE, string bodymsg, bool autof = false)
		{
			string body;
			DateTime tt;
			
			// Buffered lines are flushed to the old day's file before the file switches, so only
			// this line and later ones go to the new file.
			if (!(setdate == DateAndTime.Now.ToString("yyMMdd")))
			{
				Flush();
				setdate = DateAndTime.Now.ToString("yyMMdd");
				file = new FileInfo(BaseDirectory + "\\" + setdate + ".txt");
			}

			tt = DateAndTime.Now;
			// The fixed prefix is 43 characters: a 21-character timestamp, a tab, the type padded
			// to 20, and a tab.
			body = tt.ToString("yy-MM-dd HH:mm:ss") + "." + tt.Millisecond.ToString("000") + "\t" + TYPE.PadRight(20) + "\t" + bodymsg;
			buffer.AppendLine(body);

			//에러발생시에는 바로 플러싱
			if (autof || buffer.Length > 100 || Strings.StrComp(TYPE, "ERROR", CompareMethod.Binary) == 0)
			{
				Flush();
			}

			if (RaiseMsgEvent != null)
			{
				ETYPE gubun;
				// Type strings that are not ETYPE names are reported to handlers as NORMAL.
				if (!Enum.TryParse(TYPE, out gubun))
				{
					gubun = ETYPE.NORMAL;
				}
				RaiseMsgEvent(tt.ToString("yy-MM-dd HH:mm:ss") + "." + tt.Millisecond.ToString("000"), gubun, bodymsg);
			}
		}
		
		public bool Flush()
		{
			try
			{
				// The true argument appends to the file. If the write fails, the buffer is kept so
				// its lines are tried again on the next flush.
				My.MyProject.Computer.FileSystem.WriteAllText(file.ToString(), buffer.ToString(), true);
				buffer = new StringBuilder();
				FlushTime = DateAndTime.Now;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		
		public override string ToString()
		{
			try
			{
				// Lines still in the buffer are not included, and a missing or unreadable file
				// gives "".
				return My.MyProject.Computer.FileSystem.ReadAllText(file.FullName);
			}
			catch (Exception)
			{
				return "";
			}
		}
	}

}
