using System;
using Logger = SydaTia.SydaTia;

namespace Log
{
	/// <summary>
	/// Log.exe [FOLDER] : 표준입력의 각 줄을 로그에 기록 ("ERROR "로 시작하면 ERROR, 그 외 NORMAL)
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			Logger log = new Logger(args.Length > 0 ? args[0] : "");
			log.RaiseMsg += (time, gubun, msg) => Console.WriteLine(time + " " + gubun + " " + msg);
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				if (line.StartsWith("ERROR "))
				{
					log.Add(Logger.ETYPE.ERROR, line.Substring(6));
				}
				else
				{
					log.Add(line);
				}
			}
			log.Flush();
			Console.Write(log.ToString());
		}
	}
}
