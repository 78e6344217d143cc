/*
 * Imports an exported package file into the per-user data folder and then optionally relaunches
 * the application. The constructor first resolves the data folder, which may be redirected by two
 * small text files, then loads the base and user-selected language XML and applies its strings to
 * the window. Import runs on a thread-pool thread: it closes the matching running processes,
 * prepares the folder layout and extracts each package part into the data folder. Progress and
 * results are sent back to the UI through the Dispatcher. The shared abortImport flag lets Cancel
 * stop the extraction between parts.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Resources;
using System.Xml;
using System.Diagnostics;
using System.IO.Packaging;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Threading;
using System.Linq;


namespace MWPImportUtil
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Not readonly because CheckCustomUserFolder may replace it, so it must run before
        /// anything builds paths from it.
        /// </summary>
        private static string MWPUserAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";
		public static readonly string MWPCommonAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";

		private static readonly string customUserDirectoryFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "CustomDateFilesPath.dat";
		private static readonly string currentUserDirectoryFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "redirect.dat";

		private const string BaseLanguageFile = "Language.xml";
		private const string LanguageXMLSection = "Language/ImportUtil/";
		public const string BaseLanguageAlias = "English (US)";

		private static Dictionary<string, string> languageAliases = null;
		private const int MinDelayBetweenParts = 0;

		private XmlDocument MWPLanguageDocument;
		private XmlDocument MWPBaseLanguageDocument;

        private static void CheckCustomUserFolder()
        {
            if (File.Exists(customUserDirectoryFile))
            {
                string newUserDirectory = null;
                string currentDirectory =  null;

                using (StreamReader sr = new StreamReader(customUserDirectoryFile))
                {
                    newUserDirectory = sr.ReadLine() + Path.DirectorySeparatorChar;
                }

                // an import has already happened, currentUserDirectoryFile will exist
                if (File.Exists(currentUserDirectoryFile))
                {
                    using (StreamReader sr = new StreamReader(currentUserDirectoryFile))
                    {
                        currentDirectory = sr.ReadLine();
                    }

                    if (!string.IsNullOrEmpty(currentDirectory))
                    {
                        // Keeps only the text after the last backslash and writes that back to
                        // redirect.dat. A value with no backslash is used as it is and the file is
                        // not rewritten.
                        int slashIndex = currentDirectory.LastIndexOf('\\');
                        if (slashIndex > -1)
                        {
                            currentDirectory = currentDirectory.Substring(slashIndex + 1);
                            // path redirect file must only contain the filename
                            using (StreamWriter sw = new StreamWriter(currentUserDirectoryFile))
                            {
                                sw.WriteLine(currentDirectory);
                            }
                        }

                        newUserDirectory += currentDirectory;

                        // set the static value that overrides the default
                        // so that the import process writes to the newly
                        // specified top level data location
                        MWPUserAppDataDirectory = newUserDirectory;
                    }
                }
            }
        }

        private string importProgressFormat = "Importing...{0}";

		public MainWindow()
		{
            InitializeComponent();

			// Must come before Startup.xml is read below, because that path and every import
			// target are built from the possibly redirected folder.
			CheckCustomUserFolder();

			#region language setup
			try
			{
				MWPBaseLanguageDocument = LoadLanguageDocumentFile(BaseLanguageFile);
			}
			catch (Exception ex)
			{
				// If loading throws, the message is shown and the exception rethrown, so the
				// window is not constructed.
				MessageBox.Show(ex.Message);
				throw ex;
			}

			XmlDocument doc = GetDocumentFromFile(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "Startup.xml"); // get startup.dat details
			if (doc != null)
			{
				XmlNode currentUserLang = doc.SelectSingleNode("StartupSettings/Language");
				// The alias table must be filled before LoadLanguageDocument, which looks the
				// alias up in it. For the base alias no second document is loaded, and
				// FindLanguageString uses the base one.
				if (currentUserLang != null && !string.Equals(currentUserLang.InnerText, BaseLanguageAlias))
				{
					GetInstalledLanguages();
					LoadLanguageDocument(currentUserLang.InnerText);
				}
			}
			#endregion

			string[] cmdLineArgs = Environment.GetCommandLineArgs();
			// The first command-line argument after the executable path is used as the file to
			// import.
			if(cmdLineArgs.Length > 1)
			{
				TxtBxImportFilePath.Text = cmdLineArgs[1];
			}

			BindToLanguageFile();
		}

		/// <summary>
		/// Binds any controls on this window to values derived
		/// from the language file.
		/// </summary>
		private void BindToLanguageFile()
		{
			Title = FindLanguageString(LanguageXMLSection + "@Title");
			LblHeader.Content = (FindLanguageString(LanguageXMLSection + "@Title") ?? string.Empty).ToUpper();
			// The language file marks the file name with [$File], which becomes the {0} slot for
			// string.Format. If the string is missing, the default format is kept.
			importProgressFormat = (FindLanguageString(LanguageXMLSection + "Feedback/ImportProgressFormat") ?? importProgressFormat)
				.Replace("[$File]", "{0}");
			TxtBlkDescription.Text = FindLanguageString(LanguageXMLSection + "Description");

			txtblcLocation.Text = (FindLanguageString(LanguageXMLSection + "Location/@Header") ?? string.Empty).ToUpper();
			BtnBrowse.Content = (FindLanguageString(LanguageXMLSection + "Location/Browse/@Text") ?? string.Empty).ToUpper();

			BtnImport.Content = (FindLanguageString(LanguageXMLSection + "Import/@Text") ?? string.Empty).ToUpper();
			BtnCancel.Content = (FindLanguageString(LanguageXMLSection + "Cancel/@Text") ?? string.Empty).ToUpper();

			TxtBlkStartMailWasher.Text = FindLanguageString(LanguageXMLSection + "StartApplication/@Text");
		}

		private void BtnBrowse_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog fd = new OpenFileDialog();
			fd.DefaultExt = ".mwp";
			fd.Filter = "MailWasher export file|*.mwp";
			bool? showDialog = fd.ShowDialog();
			// Only a confirmed choice (true) replaces the path; cancelling leaves the text box as
			// it was.
			if (showDialog != null && showDialog == true)
			{
				string filename = fd.FileName;
				TxtBxImportFilePath.Text = filename;
			}
		}

		/// <summary>
		/// Extracts every package part into the user data folder in order and checks abortImport
		/// before each one, so Cancel takes effect only between parts. The progress value is
		/// count/total: with three parts, the first shows 1/3 and the last shows 1.
		/// </summary>
		private void UnZipFiles(Stream stream)
		{
			string fileToWriteTo;
			using (Package package = Package.Open(stream))
			{
				PackagePartCollection parts = package.GetParts();
				if (parts != null)
				{
					double total = parts.Count();
					double count = 1;
					DateTime beforeWriteFile = DateTime.Now;
					// Each UI update is marshalled with Dispatcher.Invoke, which blocks until it
					// runs, because this method runs on the import worker thread.
					foreach (PackagePart part in package.GetParts())
					{
						if (abortImport)
						{
							break;
						}

						int liContentComplete = (int)(DateTime.Now.Subtract(beforeWriteFile).TotalMilliseconds);
						if (liContentComplete < 0) // min write file latency
						{
							Thread.Sleep(-liContentComplete);
						}

						// Part URIs begin with a slash and encode spaces as %20. Only %20 is
						// decoded before the URI is appended straight to the data folder path.
						string partURI = part.Uri.OriginalString.Replace("%20", " ");
						this.Dispatcher.Invoke(new Action(
							delegate
							{
								PrgBarProgress.Value = count / total;
								TxtBlkFeedback.Text = string.Format(importProgressFormat, partURI);
							}
						));

						fileToWriteTo = MWPUserAppDataDirectory + partURI;

						// Parts that would resolve outside the data folder are skipped silently.
						// They still count toward progress.
						if (IsInsideDirectory(MWPUserAppDataDirectory, fileToWriteTo))
						{
							using (Stream inFileStream = part.GetStream())
							using (FileStream outFileStream = new FileStream(fileToWriteTo, FileMode.Create, FileAccess.Write))
								inFileStream.CopyTo(outFileStream);
						}

						count++;
						beforeWriteFile = DateTime.Now;
					}
				}
			}
		}

		/// <summary>
		/// Resolves both paths fully and compares them ignoring case. The base gets one trailing
		/// separator, so C:\DataX\f is not taken as inside C:\Data, and C:\Data\..\Other\x resolves
		/// to C:\Other\x and is rejected.
		/// </summary>
		private static bool IsInsideDirectory(string baseDirectory, string path)
		{
			string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		private void BtnImport_Click(object sender, RoutedEventArgs e)
		{
			string zipFilename = TxtBxImportFilePath.Text;
			// The import runs off the UI thread so the window stays responsive and Cancel can set
			// abortImport.
			ThreadPool.QueueUserWorkItem(ImportThread, zipFilename);
		}

		private bool abortImport = false;

		/// <summary>
		/// Ensures the data folder and its nested cache\crypto subfolders exist before extraction
		/// writes into them.
		/// </summary>
		private void CheckFolderStructure()
		{
			string configpath = MWPUserAppDataDirectory;
			if (!Directory.Exists(configpath))
			{
				Directory.CreateDirectory(configpath);
			}

			configpath = configpath + Path.DirectorySeparatorChar + "cache";
			if (!Directory.Exists(configpath))
			{
				Directory.CreateDirectory(configpath);
			}

			configpath = configpath + Path.DirectorySeparatorChar + "crypto";
			if (!Directory.Exists(configpath))
			{
				Directory.CreateDirectory(configpath);
			}
		}

		/// <summary>
		/// An empty or missing path does nothing and shows no message. Any exception is reported in
		/// a message box and the form returns to its input state.
		/// </summary>
		private void ImportThread(object state)
		{
			string zipFilename = state as string;
			abortImport = false;

			try
			{
				if (!string.IsNullOrEmpty(zipFilename) && File.Exists(zipFilename))
				{
					// kill running MailWashers
					Process[] mailWasherProcs = Process.GetProcessesByName("MailWasher");
					foreach(Process p in mailWasherProcs)
					{
						p.Kill();
						// The pause after each Kill gives a process time to end before the next
						// step touches its files.
						System.Threading.Thread.Sleep(100);  // give the O/S time to signal the termination
					}

					// kill running MailWasher Pros
					mailWasherProcs = Process.GetProcessesByName("MailWasherPro");
					foreach (Process p in mailWasherProcs)
					{
						p.Kill();
						System.Threading.Thread.Sleep(100);  // give the O/S time to signal the termination
					}
					
					string mwpstart = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "mwpstart.dat";
					if (File.Exists(mwpstart))
					{
						File.Delete(mwpstart);
					}
					
					CheckFolderStructure();

					this.Dispatcher.Invoke(new Action(
					delegate
					{
						PrgBarProgress.Value = 0;
						ShowProgressUI(true);
					}
					));
					
					using (Stream zippedStream = new FileStream(zipFilename, FileMode.Open))
					{
						UnZipFiles(zippedStream);
					}
					
					this.Dispatcher.Invoke(new Action(
					delegate
					{
						TxtBlkFeedback.Text = FindLanguageString(LanguageXMLSection + "Feedback/ImportComplete");
						// After Cancel, the completion text is still set, but the application is
						// not started and the input view returns.
						if (ChkBxStartMailWasher.IsChecked.Value && !abortImport)
						{
							StartMailWasher();
							Close();
						}
						else
						{
							ShowProgressUI(false);
						}
					}
					));
				}
			}
			catch (Exception e)
			{
				this.Dispatcher.Invoke(new Action(
				delegate
				{
					MessageBox.Show(e.Message);
					ShowProgressUI(false);
				}
				));
			}
		}

		private void ShowProgressUI(bool show)
		{
			if (show)
			{
				StkPnlMain.Visibility = Visibility.Hidden;
				StkPnlProgress.Visibility = Visibility.Visible;
				BtnCancel.Visibility = Visibility.Visible;
				BtnImport.Visibility = Visibility.Collapsed;
			}
			else
			{
				StkPnlMain.Visibility = Visibility.Visible;
				StkPnlProgress.Visibility = Visibility.Hidden;
				BtnCancel.Visibility = Visibility.Collapsed;
				BtnImport.Visibility = Visibility.Visible;
			}
		}

		private void StartMailWasher()
		{
			string executingFolder = Assembly.GetExecutingAssembly().Location;
			// Keeps the assembly's folder up to and including the last backslash, then prefers
			// MailWasherPro.exe and falls back to MailWasher.exe if the former is absent.
			executingFolder = executingFolder.Substring(0, executingFolder.LastIndexOf("\\", executingFolder.Length - 1) + 1);
			string exeToStart = executingFolder + @"MailWasherPro.exe";
			if(!File.Exists(exeToStart))
				exeToStart = executingFolder + @"MailWasher.exe";

			Process.Start(exeToStart);
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// default keys
			switch (e.Key)
			{
				case Key.Escape:
					this.Close();
					break;
			}
		}

		#region language loading
		/// <summary>
		/// Resolves the name under the common Languages folder. It returns null for an empty name,
		/// a missing file or any load error, with no message.
		/// </summary>
		public XmlDocument LoadLanguageDocumentFile(string file)
		{
			XmlDocument returnValue = null;

			try
			{
				string filename = null;
				if (!string.IsNullOrEmpty(file))
				{
					filename = MWPCommonAppDataDirectory
						+ Path.DirectorySeparatorChar + "Languages"
						+ Path.DirectorySeparatorChar + file;
				}

				if (filename != null && File.Exists(filename))
				{
					returnValue = new XmlDocument();
					// With no resolver, external entities and DTDs referenced by the file are not
					// fetched.
					returnValue.XmlResolver = null;
					returnValue.Load(filename);
				}
			}
			catch (Exception)
			{
			}

			return returnValue;
		}

		/// <summary>
		/// Loads a language file so that text can be read from it
		/// </summary>
		/// <param name="alias">display name of the language</param>
		public void LoadLanguageDocument(string alias)
		{
			if (languageAliases.ContainsKey(alias))
			{
				MWPLanguageDocument = LoadLanguageDocumentFile(languageAliases[alias]);
			}
		}

		/// <summary>
		/// Builds the display-name to file-name table once and caches it in the static field for
		/// later calls. Entries missing either attribute are skipped, and a repeated display name
		/// keeps the last file name.
		/// </summary>
		public Dictionary<string, string> GetInstalledLanguages()
		{
			if (languageAliases == null)
			{
				languageAliases = new Dictionary<string, string>();

				string aliasFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "Languages" + Path.DirectorySeparatorChar + "Alias.xml";
				if (File.Exists(aliasFile))
				{
					XmlDocument doc = GetDocumentFromFile(aliasFile);
					if (doc != null)
					{
						XmlNode root = doc.SelectSingleNode("LanguageAliases");
						foreach(XmlNode alias in root.SelectNodes("Alias"))
						{
							XmlNode attribute = alias.Attributes.GetNamedItem("Filename");
							if(attribute != null)
							{
								string filename = attribute.Value;
								attribute = alias.Attributes.GetNamedItem("Display");
								if (attribute != null)
								{
									string display = attribute.Value;
									languageAliases[display] = filename;
								}
							}
						}
					}
				}
			}

			return languageAliases;
		}
		#endregion language loading


		#region xml documents

		/// <summary>
		/// Returns null when the file is missing or cannot be parsed. On a parse failure it appends
		/// a timestamp and the raw file text to XMLError.log in the user data folder, ignoring any
		/// error while logging.
		/// </summary>
		public XmlDocument GetDocumentFromFile(string file)
		{
			XmlDocument xDoc = null;

			if (!File.Exists(file))
			{
				return null;
			}

			try
			{
				xDoc = new XmlDocument();
				xDoc.XmlResolver = null;
				xDoc.Load(file);
				return xDoc;
			}
			catch (Exception)
			{
				try
				{
					using (StreamReader reader = new StreamReader(file))
					{
						string fileContents = reader.ReadToEnd();
						using (StreamWriter writer = new StreamWriter(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "XMLError.log", true))
						{
							writer.WriteLine(DateTime.Now.ToString());
							writer.WriteLine(fileContents);
							writer.WriteLine();
						}
					}
				}
				catch (Exception)
				{
				}
			}
			return null;
		}
		#endregion xml documents

		/// <summary>
		/// Looks in the selected language document first and falls back to the base document per
		/// node, so partly translated files still show base text. It returns trimmed inner text, or
		/// null when neither document has the node.
		/// </summary>
		public string FindLanguageString(string xPath)
		{
			string value = null;
			XmlDocument document = (MWPLanguageDocument == null) ? MWPBaseLanguageDocument : MWPLanguageDocument;

			if (document != null)
			{
				XmlNode node = document.SelectSingleNode(xPath);

				if (node == null && MWPBaseLanguageDocument != null)
					node = MWPBaseLanguageDocument.SelectSingleNode(xPath);

				if (node != null)
					value = node.InnerText.Trim();
			}

			return value;
		}

		private void Drag(object sender, MouseButtonEventArgs e)
		{
			if (e.ButtonState == MouseButtonState.Pressed)
				this.DragMove();
		}

		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
			// Extraction stops before the next part, and the part being written finishes first.
			abortImport = true;
			ShowProgressUI(false);
		}

		private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
