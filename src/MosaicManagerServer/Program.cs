/*
 * Starts the local server on port 8093 and keeps the process alive. It opens a debug console when
 * a marker file exists, exempts matching app packages from loopback isolation, and, only when
 * running as administrator, replaces an inbound firewall rule and listens on every host name;
 * otherwise it listens on the two loopback addresses. MosaicEventServer is built with
 * SendResponse.sendResponse as handler, then the main thread polls Arret and stops the server once
 * it becomes true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace MosaicManagerServer
{
	public class Program
    {
		[DllImport("kernel32.dll")]
		public static extern bool AllocConsole();

        public static bool InDebug { get; set; }

		public static bool Arret { get; set; }

		/// <summary>
		/// Deletes any same-named rule first and waits for that, so repeated starts do not pile up
		/// rules. Quotes are stripped from the path so the rule name cannot break out of its quoted
		/// argument. The runas verb needs UseShellExecute, and this add is not awaited.
		/// </summary>
		private static void ajoutePermission(string chemin)
		{
			supprimePermission(chemin);

			string domaine = "netsh";
			string commande = "advfirewall firewall add rule name=\"" + chemin.Replace("\"", string.Empty) +
								"\" dir=in " +
								"action=allow " +
								"protocol=TCP localport=8093";

			var process1 = new Process
			{
				StartInfo =
				{
					FileName = domaine,
					Arguments = commande,
					Verb = "runas",
					UseShellExecute = true,
				}
			};
			process1.Start();
		}

		private static void supprimePermission(string chemin)
		{
			string domaine = "netsh";
			string commande = "advfirewall firewall delete rule name=\"" + chemin.Replace("\"", string.Empty) + "\" dir=in protocol=TCP localport=8093";

			var process1 = new Process
			{
				StartInfo =
				{
					FileName = domaine,
					Arguments = commande,
				}
			};
			process1.Start();
			process1.WaitForExit();
		}

		/// <summary>
		/// Checks the token of the current process, so it is true only for an elevated run.
		/// </summary>
		private static bool IsAdministrator()
		{
			return (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Each exemption process is started without waiting for it to finish.
		/// </summary>
		private static void addLoopBack()
		{
            string[] PackageName = getMosaicPackageName();
            foreach (string name in PackageName)
            {
				string domaine2 = "checknetisolation";
				string commande2 = "loopbackexempt -a -n=\"" + name.Replace("\"", string.Empty) + "\"";
				var process2 = new Process
				{
					StartInfo =
					{
						FileName = domaine2,
						CreateNoWindow = true,
						Arguments = commande2,
					}
				};
				process2.Start();
			}
		}

		/// <summary>
		/// Returns an empty array when no folder under Packages has the prefix.
		/// </summary>
		private static string[] getMosaicPackageName()
        {
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");

			DirectoryInfo d = new DirectoryInfo(path);

			DirectoryInfo[] childList = d.GetDirectories();
            List<string> PackageName = new List<string>();
			foreach (DirectoryInfo child in childList)
            {
				if (child.Name.StartsWith("solvenia.mosaicEventManager_"))
                {
					PackageName.Add(child.Name);
                }
            }
			return PackageName.ToArray();
        }

		private static void Main(string[] args)
		{
			//Debug
			if (File.Exists("c:\\temp\\serverdebug.cfg"))
			{
				InDebug = true;
				AllocConsole();
			}
			string installPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().GetName().CodeBase);
			if (installPath.StartsWith(@"file:\"))
				installPath = installPath.Substring(@"file:\".Length);
			Console.WriteLine("Je suis installe en : "+ installPath);

			//Rajoute Loopback access at package
			addLoopBack();

			string[] urls;
			if (IsAdministrator())
            {
				ajoutePermission(installPath);
				Console.WriteLine("Je suis en admin.");
				// The "+" prefix binds every host name, which the non-admin branch avoids.
				urls = new[] { "http://+:8093/" };
			}
			else {
				 urls = new[] { "http://localhost:8093/", "http://127.0.0.1:8093/"};
			}
			MosaicEventServer gem = new MosaicEventServer(SendResponse.sendResponse, urls);
			gem.Run();
			string Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
			Console.WriteLine("###################################################### ");
			Console.WriteLine("# Mosaic event server by solvenia - copyright 2019 # ");
			Console.WriteLine("# Please, do not close this console window.          # ");
			Console.WriteLine("#                                                    # ");
			Console.WriteLine($"# Current version: {Version}                           # ");
			Console.WriteLine("# Listening to 8093                                  # ");
			Console.WriteLine("###################################################### ");
			Arret = false;
			// Sleeps in 5 ms steps, so Stop runs only after Arret turns true.
			while (!Arret)
			{ 
				System.Threading.Thread.Sleep(5);
			}


			gem.Stop();
		}
	}
}
