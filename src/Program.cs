/*
 * Replaces a program's file with a new version and relaunches it. Main takes the current and new
 * paths as arguments, waits until no process with the current file's name runs, moves the new file
 * over the old one, then starts it; WriteLineColor colors warnings and errors.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Updater {
	internal static class Program {
		private static string ProgramPath { get; set; }

		private static string NewProgramPath { get; set; }

		private static void Main(string[] args) {
			Console.Title = "Updater";
			// With the invariant UI culture, exception messages printed at the error handler come
			// out in the invariant culture, not the user's.
			CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

			if (args.Length == 2) {
				Console.WriteLine("Updater started!");

				ProgramPath = args[0];
				NewProgramPath = args[1];
				bool start = true;

				Console.WriteLine("Updater initialized!");

				Thread.Sleep(4000);

				while (true) {
					// Processes are matched by file name without extension, so "C:\App\Tool.exe"
					// checks for processes named "Tool", including unrelated ones.
					if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ProgramPath)).Length == 0) {
						break;
					}

					WriteLineColor("[Warning]: Updatable program process(es) is running right now, please close all program processes, and then press any button here.", ConsoleColor.Yellow);

					Thread.Sleep(1000);

					// After each key press the loop checks again, leaving only when no matching
					// process remains.
					Console.ReadKey(true);
				}

				Console.WriteLine("Updating main program file...");

				try {
					// A missing file goes to the catch, which reports it, waits for a key and
					// exits with -1 without restarting.
					if (!File.Exists(ProgramPath) || !File.Exists(NewProgramPath)) {
						throw new FileNotFoundException("Current program file, or new program file does not exists!");
					}

					// Move overwrites the current program file only when it succeeds, so a failed
					// Move leaves the old file in place.
					File.Move(NewProgramPath, ProgramPath, true);
				}
				catch (Exception e) {
					WriteLineColor($"[Error]: {e.Message}", ConsoleColor.Red);
					Console.ReadKey(true);
					Environment.Exit(-1);
				}

				Console.WriteLine("Updating completed.");

				// Restart program
				if (start) {
					try {
						// A failed relaunch is ignored, so the updater still pauses and ends
						// normally.
						Process.Start(ProgramPath);
					}
					catch {
						// Ignored
					}
				}

				Thread.Sleep(2000);
			} else {
				WriteLineColor("[Error]: Must be 2 arguments with <program path>, and <path to new version>!", ConsoleColor.Red);
				WriteLineColor("[Warning]: It's important to keep order of arguments!", ConsoleColor.Yellow);
				Console.ReadKey(true);
			}
		}

		/// <summary>
		/// A null color leaves the current one unchanged; ResetColor restores the defaults after
		/// the write.
		/// </summary>
		private static void WriteColor(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null) {
			if (foregroundColor != null) {
				Console.ForegroundColor = foregroundColor.Value;
			}
			if (backgroundColor != null) {
				Console.BackgroundColor = backgroundColor.Value;
			}
			Console.Write(value);
			Console.ResetColor();
		}

		private static void WriteLineColor(string value, ConsoleColor? foregroundColor = null, ConsoleColor? backgroundColor = null) {
			if (foregroundColor != null) {
				Console.ForegroundColor = foregroundColor.Value;
			}
			if (backgroundColor != null) {
				Console.BackgroundColor = backgroundColor.Value;
			}
			Console.WriteLine(value);
			Console.ResetColor();
		}
	}
}
