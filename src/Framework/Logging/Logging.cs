/*
 * Keeps one shared log for the process. Each line is formatted as level, bracketed category and
 * message, added to a list under a lock and written to standard error. Readers get a snapshot of
 * the list rather than the list itself.
 */
using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Logging
{
	public enum LoggingLevel
	{
		KERROR,
	}
}

namespace Selmevex.Core.Framework.Logging.Documents
{
	using Selmevex.Core.Framework.Logging;

	// The product's log: each line is kept and written to the standard error
	public class LoggingDocument
	{
		public static LoggingDocument Instance { get; } = new LoggingDocument ( );

		readonly List<String> lines = new List<String> ( );

		public IList<String> Lines
			{
			// ToArray under the lock gives a copy, so a caller can go through it while other
			// threads log. The copy is an array, so adding to the returned IList throws
			// NotSupportedException.
			get { lock ( this.lines ) return ( this.lines.ToArray ( ) ); }
			}

		public static void LogError ( String message )
			{
			Instance.Log ( LoggingLevel.KERROR, "error", message );
			}

		public void Log ( LoggingLevel level, String category, String message )
			{
			// The enum prints as its name, so LogError("x") gives "KERROR [error] x".
			String line = level + " [" + category + "] " + message;
			lock ( this.lines )
				this.lines.Add ( line );
			// Written outside the lock, so between threads the console order can differ from the
			// order of the kept list.
			Console.Error.WriteLine ( line );
			}
	}
}
