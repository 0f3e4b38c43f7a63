/*
 * Runs the built Updater as a separate process under script, sends it one key press and checks its
 * exit code, console output and the files it leaves behind. Each test writes small shell scripts
 * into its own temporary folder and passes the program path and the new version path as arguments.
 * PressKey first asserts that the updater is still running, so each test depends on the updater
 * blocking on a key press before it exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace Updater.Tests {
	// Starts the built Updater as its own process on a terminal that script (util-linux) gives it,
	// since Console.ReadKey needs one; what is written to script's input arrives as key presses.
	[SupportedOSPlatform("linux")]
	public class UpdaterTests : IDisposable {
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own folder, which
		/// Dispose deletes recursively.
		/// </summary>
		private readonly string dir = Directory.CreateTempSubdirectory("updater").FullName;

		public void Dispose() {
			Directory.Delete(dir, true);
		}

		[Fact]
		public void UpdateReplacesAndRestartsProgram() {
			string program = Script("upd_update", "exit 0");
			// The new version appends to a marker file, so a marker reading "ran\n" shows that the
			// replaced program was started exactly once.
			string update = Script("upd_update_new", $"echo ran >> {dir}/marker");
			string expected = File.ReadAllText(update);
			(int code, string output) = PressKey(Start(program, update), 0);
			Assert.Contains("Updating completed.", output);
			Assert.Equal(0, code);
			Assert.Equal(expected, File.ReadAllText(program));
			// The new version is moved rather than copied, so nothing is left at its old path.
			Assert.False(File.Exists(update));
			Assert.Equal("ran\n", File.ReadAllText(Path.Combine(dir, "marker")));
		}

		[Fact]
		public void FailedMoveKeepsCurrentProgram() {
			string program = Script("upd_keep", "exit 0");
			string before = File.ReadAllText(program);
			string locked = Directory.CreateDirectory(Path.Combine(dir, "locked")).FullName;
			string update = Script("locked/upd_keep_new", "exit 1");
			// An immutable folder denies moving the new version out of it, even to root.
			Process.Start("chattr", ["+i", locked]).WaitForExit();
			(int code, string output) = PressKey(Start(program, update), 0);
			// The immutable flag is cleared before the asserts so that Dispose can still delete
			// the folder.
			Process.Start("chattr", ["-i", locked]).WaitForExit();
			Assert.Contains("\u001b[31m[Error]:", output);
			// script -e passes on the updater's own exit status, so 255 is the code the updater
			// returns for this error.
			Assert.Equal(255, code);
			Assert.Equal(before, File.ReadAllText(program));
		}

		[Fact]
		public void WaitsWhileProgramRuns() {
			string program = Path.Combine(dir, "upd_wait");
			string update = Script("upd_wait_new", "exit 0");
			// A copy of sleep under the program's name gives the updater a live process with that
			// name to detect.
			File.Copy("/bin/sleep", program);
			using Process running = Process.Start(program, "60");
			using Process updater = Start(program, update);
			string line;
			do {
				// Reads until the warning appears or output ends; a null line then fails the next
				// assert.
				line = updater.StandardOutput.ReadLine();
			} while (line != null && !line.Contains("[Warning]: Updatable program process(es) is running right now"));
			Assert.Contains("\u001b[33m[Warning]", line);
			running.Kill();
			running.WaitForExit();
			// The program has ended, but the updater still waits for the key press.
			Thread.Sleep(2000);
			Assert.True(File.Exists(update));
			Assert.Contains("Updating completed.", PressKey(updater, 0).Item2);
			Assert.False(File.Exists(update));
		}

		[Fact]
		public void MissingNewVersionWaitsForKeyAndExitsWithoutRestart() {
			string program = Script("upd_missing", $"echo ran >> {dir}/marker");
			string before = File.ReadAllText(program);
			(int code, string output) = PressKey(Start(program, Path.Combine(dir, "missing")), 6000);
			Assert.Contains("\u001b[31m[Error]: Current program file, or new program file does not exists!", output);
			Assert.Equal(255, code);
			Assert.Equal(before, File.ReadAllText(program));
			Assert.False(File.Exists(Path.Combine(dir, "marker")));
		}

		[Fact]
		public void WrongArgumentCountPrintsUsageAndWaitsForKey() {
			(int code, string output) = PressKey(Start("one"), 2000);
			Assert.Contains("[Error]: Must be 2 arguments with <program path>, and <path to new version>!", output);
			Assert.Contains("[Warning]: It's important to keep order of arguments!", output);
			// A wrong argument count still exits with 0, unlike the 255 returned for missing
			// files.
			Assert.Equal(0, code);
		}

		private string Script(string name, string body) {
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, $"#!/bin/sh\n{body}\n");
			File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			return path;
		}

		private static Process Start(params string[] args) {
			string command = $"dotnet {Path.Combine(AppContext.BaseDirectory, "Updater.dll")} {string.Join(" ", args)}";
			// -q hides script's own messages, -e returns the child's exit code, -c runs the
			// command, and /dev/null discards the typescript log.
			return Process.Start(new ProcessStartInfo("script", ["-qec", command, "/dev/null"]) {
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				Environment = { ["TERM"] = "xterm" }
			});
		}

		// Presses a key after checking that the updater has not ended on its own in the given time.
		private static (int, string) PressKey(Process updater, int milliseconds) {
			using (updater) {
				// With 0 ms this only checks whether the updater has already exited.
				Assert.False(updater.WaitForExit(milliseconds));
				updater.StandardInput.Write('x');
				updater.StandardInput.Flush();
				// Output is read to the end before WaitForExit so that a full pipe cannot block
				// the updater.
				string output = updater.StandardOutput.ReadToEnd();
				updater.WaitForExit();
				return (updater.ExitCode, output);
			}
		}
	}
}
