/*
 * Writes trace lines prefixed with the calling type and method. Calls to it are compiled only when
 * TRACE or DEBUG is defined.
 */
using System;
using System.Diagnostics;

namespace CommandDeliver
{
    /// <summary>
    /// 输出日志
    /// </summary>
	public class PrintLog
	{
		[Conditional("TRACE"), Conditional("DEBUG")]
		public static void Log(string strMsg, params object[] args)
		{
			try
			{
				StackTrace st = new StackTrace(true);
				// Frame 1 is the direct caller, which is Log(object) when that overload is used.
				// Any failure, such as a bad format string, is swallowed.
				System.Reflection.MethodBase caller = st.GetFrame(1).GetMethod();
				Trace.WriteLine(string.Format("[{0}.{1}] {2}", caller.DeclaringType.Name, caller.Name, string.Format(strMsg, args)));
			}
			catch (Exception) { }
		}

		[Conditional("TRACE"), Conditional("DEBUG")]
		public static void Log(object obj)
		{
			Log(obj.ToString());
		}
	}
}
