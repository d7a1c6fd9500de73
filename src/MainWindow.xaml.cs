/*
 * Shows a window of available updates and news: it reads a key from the first line of a license
 * file, downloads a changelog XML from the configured UpdateServer URL with that key appended,
 * keeps a local copy and fills two tree views from it. Update and the refresh button run the same
 * sequence, raising WaitForUpdates and lowering ShowUpdates around the blocking work and forcing
 * repaints with the Refresh extension. LoadXML clears the public showWindow flag when the download
 * matches the stored copy or no listed build is newer than the running assembly, so callers read
 * it after Update. Closing the window releases the client's mutex.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using Microsoft.Win32;
using Ops;

#endregion

namespace UpdateApplication
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		#region Class Methods

		/// <summary>
		/// Supplied by the caller and used here only when the window closes.
		/// </summary>
		private SingleClient client;
		/// <summary>
		/// Names the per-OEM subfolder used for the license, help and changelog paths and the
		/// per-OEM registry key.
		/// </summary>
		private string oemID = string.Empty;
		/// <summary>
		/// When true, the network-failure and missing-changelog message boxes are suppressed.
		/// </summary>
		private bool silent = false;
		/// <summary>
		/// Reset to true by the constructor; LoadXML sets it to false, and nothing here sets it
		/// back, so it stays false for later checks in the same window.
		/// </summary>
		public bool showWindow = true;
		private bool _waitForUpdates = false;
		private bool _showUpdates = false;

		/// <summary>
		/// Raises PropertyChanged so bindings under MainGrid, whose DataContext is this window, can
		/// switch between the wait panel and the results.
		/// </summary>
		public bool WaitForUpdates
		{
			get { return _waitForUpdates; }
			set
			{
				_waitForUpdates = value;
				OnPropertyChanged("WaitForUpdates");
			}
		}

		public bool ShowUpdates
		{
			get { return _showUpdates; }
			set
			{
				_showUpdates = value;
				OnPropertyChanged("ShowUpdates");
			}
		}

		public MainWindow(SingleClient client, string oemID, bool silentRun)
		{
			InitializeComponent();

			// A class binding on Window applies to every Window instance, not only this one, so
			// the Help command opens the help file from any window.
			CommandManager.RegisterClassCommandBinding(
				typeof (Window),
				new CommandBinding(ApplicationCommands.Help,
					(x, y) => OpenHelp()));

			this.client = client;
			this.oemID = oemID;
			silent = silentRun;
			// Only for this one oemID value is the icon replaced, using the first frame of the
			// embedded .ico.
			if (this.oemID == "doPdf8_Prilaria")
			{
				// set icon for this window
				var iconDecoder = new IconBitmapDecoder(
					new Uri("pack://application:,,,/UpdateApplication;component/Images/dopdf.ico", UriKind.RelativeOrAbsolute),
					BitmapCreateOptions.None,
					BitmapCacheOption.Default);
				Icon = iconDecoder.Frames[0];
			}

			showWindow = true;
			MainGrid.DataContext = this;
		}

		private void OpenHelp()
		{
			// The help file sits in the same per-OEM folder under the common application data
			// directory as the license and changelog files.
			string filename = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
			                  "\\Prilaria\\novaPDF 8\\" + oemID + "\\" + oemID + ".chm";

			var topicId = HelpConstants.Updates;

			// The enum value is cast to int and passed as a string topic id.
			System.Windows.Forms.Help.ShowHelp(null, filename,
				System.Windows.Forms.HelpNavigator.TopicId, ((int)topicId).ToString());
		}

		public void Update(bool checkUpdate)
		{
			WaitForUpdates = true;
			ShowUpdates = false;

			// Repaint now, before LoadXML blocks the UI thread on the web request, so the wait
			// panel is visible while it runs.
			WaitGrid.Refresh();
			TreeScrollViewer.Refresh();
			BottomStackPanel.Refresh();

			// An unreadable or absent license gives an empty key, which is still appended to the
			// server URL.
			string key = GetLICInfo("KLK");
			LoadXML(key, checkUpdate);

			WaitForUpdates = false;
			ShowUpdates = true;

			WaitGrid.Refresh();
			TreeScrollViewer.Refresh();
			BottomStackPanel.Refresh();
		}

		/// <summary>
		/// Get information saved in .lic
		/// </summary>
		/// <param name="code">key received in the parameters</param>
		private string GetLICInfo(string code)
		{
			string value = string.Empty;

			string filename = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
			                  "\\Prilaria\\novaPDF 8\\" + oemID + "\\" + oemID + ".lic";

			string[] readBuffer = null;
			try
			{
				// Lines are read as UTF-16 and only the first line is examined.
				readBuffer = File.ReadAllLines(filename, Encoding.Unicode);
				if (readBuffer == null || readBuffer.Count() == 0)
				{
					return value;
				}

				// Only a first line starting with "SLIC#01" yields a value; the 7 marker
				// characters are cut off and the rest is base64 text.
				if (readBuffer[0].StartsWith("SLIC#"))
				{
					//if license from OEM
					if (readBuffer[0].StartsWith("SLIC#01"))
					{
						//remove marker
						readBuffer[0] = readBuffer[0].Substring(7);

						//read strings after 'SLIC#01' and decrypt them
						//just Base64
						string str = Encoding.UTF8.GetString(Convert.FromBase64String(readBuffer[0]));
						StringReader sr;

						sr = new StringReader(str);

						string s = sr.ReadLine();
						while (s != null)
						{
							if (s.StartsWith(code))
							{
								// Returns what follows the first '=', trimmed: the decoded line
								// "KLK = abc" gives "abc". StartsWith is a prefix match, so the
								// first line beginning with the code wins.
								value = s.Substring(s.IndexOf('=') + 1).Trim();
								break;
							}
							s = sr.ReadLine();
						}
						sr.Close();
					}
				}
			}
			catch
			{
				// Any exception, such as a missing file or invalid base64, yields the empty
				// string.
				return value;
			}

			return value;
		}

		private void LoadXML(string stickerCode, bool checkUpdate)
		{
			versionsTreeView.Items.Clear();
			newsTreeView.Items.Clear();

			string localFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
			                       "\\Prilaria\\novaPDF 8\\" + oemID + "\\changelog.xml";
			string newFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
			                     "\\Prilaria\\novaPDF 8\\" + oemID + "\\newchangelog.xml";

			// Equivalent to downloading when checkUpdate is true or when no local copy exists yet.
			if (checkUpdate || (!checkUpdate && !File.Exists(localFilePath)))
			{
				try
				{
					// The key is appended directly to the configured base URL with no separator or
					// encoding.
					var req = (HttpWebRequest) WebRequest.Create(ConfigurationManager.AppSettings["UpdateServer"] + stickerCode);
					using (var resp = (HttpWebResponse) req.GetResponse())
					using (Stream dataStream = resp.GetResponseStream())
					using (var reader = new StreamReader(dataStream))
					using (var writer = new StreamWriter(newFilePath))
					{
						writer.Write(reader.ReadToEnd());
					}

					if (File.Exists(localFilePath))
					{
						// Identical checksums mean no new changelog content, so the window is
						// flagged not to be shown; otherwise the new file overwrites the old.
						if (ComputeCRC32(File.ReadAllBytes(localFilePath)) ==
						    ComputeCRC32(File.ReadAllBytes(newFilePath)))
						{
							showWindow = false;
						}
						else
						{
							File.Copy(newFilePath, localFilePath, true);
						}
					}
					else
					{
						File.Copy(newFilePath, localFilePath);
					}
					File.Delete(newFilePath);

					DateTime currTime = DateTime.Now;
					string regPath = "HKEY_CURRENT_USER\\SOFTWARE\\Prilaria\\novaPDF 8\\" + oemID;
					// The DateTime is stored as its text form, which Convert.ToDateTime reads back
					// in the failure and cached branches.
					Registry.SetValue(regPath, "UpdateDate", currTime, RegistryValueKind.String);

					LastUpdateLabel.Content = "Last check on " + currTime.ToString("MMMM dd, yyyy H:mm:ss");
				}
				catch
				{
					// Reached on any failure in the download or file steps; the label falls back
					// to the last successful check time from the registry.
					if (!silent)
					{
						MessageBox.Show("Could not connect to update server. Please check your internet connection " +
						                "or contact your network administrator.");
					}
					//read last date from registry
					string regPath = "SOFTWARE\\Prilaria\\novaPDF 8\\" + oemID;
					RegistryKey regKey = Registry.CurrentUser.OpenSubKey(regPath);
					string lastUpdate = null;
					if (regKey != null)
					{
						try
						{
							lastUpdate = regKey.GetValue("UpdateDate").ToString();
						}
						catch (Exception)
						{
						}

						// A missing UpdateDate value leaves lastUpdate null, and
						// Convert.ToDateTime(null) gives DateTime.MinValue, so the label still
						// shows a date.
						LastUpdateLabel.Content = "Last check on " + Convert.ToDateTime(lastUpdate).ToString("MMMM dd, yyyy H:mm:ss");
						regKey.Close();
					}
				}
			}
			else
			{
				//read last date from registry
				string regPath = "SOFTWARE\\Prilaria\\novaPDF 8\\" + oemID;
				RegistryKey regKey = Registry.CurrentUser.OpenSubKey(regPath);
				string lastUpdate = null;
				if (regKey != null)
				{
					try
					{
						lastUpdate = regKey.GetValue("UpdateDate").ToString();
					}
					catch (Exception)
					{
					}
					LastUpdateLabel.Content = "Last check on " + Convert.ToDateTime(lastUpdate).ToString("MMMM dd, yyyy H:mm:ss");
					regKey.Close();
				}
			}


			var doc = new XmlDocument();
			// A null resolver stops the load from fetching external resources such as DTDs.
			doc.XmlResolver = null;
			if (File.Exists(localFilePath))
			{
				doc.Load(localFilePath);

				string versionDesc = string.Empty;
				string notVersionDesc = string.Empty;
				string versionLink = string.Empty;
				// Declared outside the loops, so once any build is newer it stays true for the
				// rest of the document.
				bool hasUpdate = false;

				// Walks each non-declaration top-level node and reacts to its children named
				// download, builds or newslist, matched case-insensitively after trimming.
				XmlNodeList nodeList = doc.ChildNodes;
				foreach (XmlNode curNode in nodeList)
				{
					if (curNode.NodeType != XmlNodeType.XmlDeclaration)
					{
						XmlNodeList childNodes = curNode.ChildNodes;
						foreach (XmlNode childNode in childNodes)
						{
							#region Version Link

							if (childNode.Name.ToLower().Trim().Equals("download"))
							{
								// A later matching child overwrites an earlier one; empty link and
								// desc_no values are ignored, but desc_yes is taken even when
								// empty.
								foreach (XmlNode dlNode in childNode)
								{
									if (dlNode.Name.ToLower().Trim().Equals("desc_yes"))
									{
										versionDesc = dlNode.InnerText;
									}

									if (dlNode.Name.ToLower().Trim().Equals("link") && dlNode.InnerText != null &&
									    dlNode.InnerText != string.Empty)
									{
										versionLink = dlNode.InnerText;
									}

									if (dlNode.Name.ToLower().Trim().Equals("desc_no") && dlNode.InnerText != null &&
									    dlNode.InnerText != string.Empty)
									{
										notVersionDesc = dlNode.InnerText;
									}
								}
							}

							#endregion Version Link

							#region Version History

							if (childNode.Name.ToLower().Trim().Equals("builds"))
							{
								var versionHistoryItem = new VersionHistoryTreeItem();

								versionHistoryItem.VersionHistoryDescription = "Version history";

								foreach (XmlNode node in childNode.ChildNodes)
								{
									var versionItem = new VersionTreeItem();

									string versionString = "Version ";
									string majorVersion = string.Empty;
									string minorVersion = string.Empty;
									string buildVersion = string.Empty;
									string versionTime = string.Empty;

									foreach (XmlNode subnode in node)
									{
										if (subnode.Name.ToLower().Trim().Equals("date"))
										{
											string format = "dd-MM-yyyy";
											DateTime result = DateTime.MinValue;
											// On a parse failure result is DateTime.MinValue,
											// which is then formatted like any other date.
											DateTime.TryParseExact(subnode.InnerText, format, null, DateTimeStyles.None, out result);
											versionTime = result.ToString("MMMM dd, yyyy");
										}

										if (subnode.Name.ToLower().Trim().Equals("majorver"))
										{
											majorVersion = subnode.InnerText;
										}

										if (subnode.Name.ToLower().Trim().Equals("minorver"))
										{
											minorVersion = subnode.InnerText;
										}

										if (subnode.Name.ToLower().Trim().Equals("build"))
										{
											buildVersion = subnode.InnerText;
										}

										if (subnode.Name.ToLower().Trim().Equals("link") && subnode.InnerText != null &&
										    subnode.InnerText != string.Empty)
										{
											versionItem.VersionURI = new Uri(subnode.InnerText);
										}

										if (subnode.Name.ToLower().Trim().Equals("features"))
										{
											foreach (XmlNode infoNode in subnode.ChildNodes)
											{
												// Each feature, fix or update line gets its own
												// BitmapImage from a relative path, differing only
												// in the icon file.
												var imgNewSource = new BitmapImage();
												imgNewSource.BeginInit();
												imgNewSource.UriSource = new Uri("Images\\new.png", UriKind.RelativeOrAbsolute);
												imgNewSource.EndInit();

												versionItem.VersionsLinks.Add(new InfoTreeItem
												{
													InfoDescription = infoNode.InnerText,
													InfoImageUri = imgNewSource
												});
											}
										}

										if (subnode.Name.ToLower().Trim().Equals("fixes"))
										{
											foreach (XmlNode infoNode in subnode.ChildNodes)
											{
												var imgFixSource = new BitmapImage();
												imgFixSource.BeginInit();
												imgFixSource.UriSource = new Uri("Images\\fix.png", UriKind.RelativeOrAbsolute);
												imgFixSource.EndInit();

												versionItem.VersionsLinks.Add(new InfoTreeItem
												{
													InfoDescription = infoNode.InnerText,
													InfoImageUri = imgFixSource
												});
											}
										}

										if (subnode.Name.ToLower().Trim().Equals("updates"))
										{
											foreach (XmlNode infoNode in subnode.ChildNodes)
											{
												var imgUpdateSource = new BitmapImage();
												imgUpdateSource.BeginInit();
												imgUpdateSource.UriSource = new Uri("Images\\update.png", UriKind.RelativeOrAbsolute);
												imgUpdateSource.EndInit();

												versionItem.VersionsLinks.Add(new InfoTreeItem
												{
													InfoDescription = infoNode.InnerText,
													InfoImageUri = imgUpdateSource
												});
											}
										}
									}

									// Only builds newer than the running assembly are listed. With
									// the assembly at 8.2.100, entry 8.2.101 is kept (100 >= 101
									// is false), while 8.1.500 is dropped because minor 2 > 1.
									if (!IsLowerVersion(Convert.ToInt32(majorVersion), Convert.ToInt32(minorVersion),
										Convert.ToInt32(buildVersion)))
									{
										if (!hasUpdate)
										{
											hasUpdate = true;
										}
										versionString += majorVersion + "." + minorVersion + "." + buildVersion +
										                 " ( " + versionTime + " )";
										versionItem.VersionDescription = versionString;
										versionHistoryItem.VersionsHistoryLinks.Add(versionItem);
									}
								}

								// The download link and text are shown only when a newer build
								// exists; otherwise the "no update" text is shown instead.
								if (hasUpdate)
								{
									versionLinkText.Text = versionDesc;
									this.versionLink.NavigateUri = new Uri(versionLink);
									versionsTreeView.Items.Add(versionHistoryItem);
								}
								else
								{
									latestVersionLink.Text = notVersionDesc;
								}

								// An empty history hides the window even if the changelog changed.
								if (versionHistoryItem.VersionsHistoryLinks.Count == 0)
									showWindow = false;
							}

							#endregion Version History

							#region News

							if (childNode.Name.ToLower().Trim().Equals("newslist"))
							{
								var newsItem = new NewsTreeItem();

								newsItem.NewsDescription = "News";

								foreach (XmlNode newsNode in childNode.ChildNodes)
								{
									string strNewsTitle = string.Empty;
									string strNewsLink = string.Empty;

									foreach (XmlNode infoNode in newsNode)
									{
										if (infoNode.Name.ToLower().Trim().Equals("date"))
										{
											string format = "dd-MM-yyyy";
											DateTime result = DateTime.MinValue;
											DateTime.TryParseExact(infoNode.InnerText, format, null, DateTimeStyles.None, out result);

											// The title starts with the month name, day and year
											// without padding, followed by the description text.
											strNewsTitle = result.ToString("MMMM") + " " + result.Day + " " + result.Year + ": ";
										}
										if (infoNode.Name.ToLower().Trim().Equals("description"))
										{
											strNewsTitle += infoNode.InnerText;
										}

										if (infoNode.Name.ToLower().Trim().Equals("link"))
										{
											strNewsLink += infoNode.InnerText;
										}
									}
									// Each news entry becomes one link; its link text is
									// concatenated across all link children.
									newsItem.NewsLinks.Add(new LinkTreeItem
									{
										LinkDescription = strNewsTitle,
										LinkURI = new Uri(strNewsLink)
									});
								}
								newsTreeView.Items.Add(newsItem);

								foreach (var item in newsTreeView.Items)
								{
									// Containers may not be generated yet; the as-cast then gives
									// null and the empty catch swallows the resulting exception.
									DependencyObject currTreeViewItem = newsTreeView.ItemContainerGenerator.ContainerFromItem(item);
									try
									{
										(currTreeViewItem as TreeViewItem).IsExpanded = true;
									}
									catch
									{
									}
								}
							}

							#endregion News
						}
					}
				}
			}
			else
			{
				if (!silent)
				{
					MessageBox.Show("Could not find update information");
				}
			}
		}

		private bool IsLowerVersion(int majorVersion, int minorVersion, int buildVersion)
		{
			Assembly currentAssembly = Assembly.GetExecutingAssembly();
			// Comparison uses the product version parts of the executing assembly's file.
			FileVersionInfo info = FileVersionInfo.GetVersionInfo(currentAssembly.Location);

			int currentMajorPart = info.ProductMajorPart;
			// Returns true when the running product version is greater than or equal to the given
			// one, comparing major, then minor, then build.
			if (currentMajorPart > majorVersion)
			{
				return true;
			}
			else
			{
				if (currentMajorPart == majorVersion)
				{
					int currentMinorPart = info.ProductMinorPart;
					if (currentMinorPart > minorVersion)
					{
						return true;
					}
					else
					{
						if (currentMinorPart == minorVersion)
						{
							int currentBuildPart = info.ProductBuildPart;
							if (currentBuildPart >= buildVersion)
							{
								return true;
							}
						}
					}
				}
			}

			return false;
		}

		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			// Passes the link's URI text to the shell, which opens it in the default handler.
			Process.Start(e.Uri.ToString());
		}

		private void RefreshButton_Click(object sender, RoutedEventArgs e)
		{
			WaitForUpdates = true;
			ShowUpdates = false;

			WaitGrid.Refresh();
			TreeScrollViewer.Refresh();
			BottomStackPanel.Refresh();

			string key = GetLICInfo("KLK");
			// Same sequence as Update with checkUpdate forced true, so the server is always
			// contacted.
			LoadXML(key, true);

			WaitForUpdates = false;
			ShowUpdates = true;

			WaitGrid.Refresh();
			TreeScrollViewer.Refresh();
			BottomStackPanel.Refresh();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Called on every close, whether from the close button or the window frame.
			client.releaseMutex();
		}

		private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
		{
			// Shows the header text of whichever item raised the event.
			MessageBox.Show((sender as TreeViewItem).Header.ToString());
		}

		#region CRC

		/// <summary>
		/// Splits the bytes into 1024-byte chunks and feeds each chunk's result in as the start
		/// value of the next. A 3000-byte file runs chunks of 1024, 1024 and 952; an empty array
		/// returns 0.
		/// </summary>
		public uint ComputeCRC32(byte[] fileBytes)
		{
			int dataLength = fileBytes.Length;

			uint crc = 0;
			int startIndex = 0;

			// The strict greater-than leaves an exact 1024-byte tail to the final if, so 2048
			// bytes makes one loop pass and one tail call.
			while (dataLength > PARTIAL_CHECKSUM_SIZE)
			{
				crc = GetCheckSum(crc, fileBytes, startIndex, PARTIAL_CHECKSUM_SIZE);

				dataLength -= PARTIAL_CHECKSUM_SIZE;
				startIndex += PARTIAL_CHECKSUM_SIZE;
			}

			if (dataLength > 0)
			{
				crc = GetCheckSum(crc, fileBytes, startIndex, dataLength);
			}

			return crc;
		}

		/// <summary>
		/// Bytes per 32-bit word read by BitConverter in GetCheckSum.
		/// </summary>
		private const int SIZE_OF_UINT32 = 4;
		/// <summary>
		/// Chunk length used by ComputeCRC32; changing it changes every stored comparison result.
		/// </summary>
		private const int PARTIAL_CHECKSUM_SIZE = 1024;

		private uint GetCheckSum(uint startCRC, byte[] array, int startIndex, int count)
		{
			// Adds the data as 32-bit words, then any trailing bytes, adds the counted carries and
			// returns the complement. On a little-endian machine, bytes 1,2,3,4,5 from zero give
			// 0x04030201 + 5 = 0x04030206, complemented to 0xFBFCFDF9.
			uint checkSum = startCRC;

			uint tempCheckSum = 0;
			uint carryCount = 0;

			// take ints from the buffer
			while (count >= SIZE_OF_UINT32)
			{
				checkSum += BitConverter.ToUInt32(array, startIndex);

				startIndex += SIZE_OF_UINT32;
				count -= SIZE_OF_UINT32;

				// handle carry.
				if (checkSum < tempCheckSum)
					carryCount++;

				tempCheckSum = checkSum;
			}

			// take any trailing bytes from the buffer
			while (count-- > 0)
			{
				checkSum += array[startIndex++];

				// handle carry.
				if (checkSum < tempCheckSum)
					carryCount++;

				tempCheckSum = checkSum;
			}

			checkSum += carryCount;

			return ~checkSum;
		}

		#endregion CRC

		#endregion Class Methods

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			// Raises the event only when a handler is attached.
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion
	}

	#region Extension Methods

	public static class ExtensionMethods
	{
		/// <summary>
		/// A shared no-op delegate, so Refresh does not allocate one per call.
		/// </summary>
		private static Action EmptyDelegate = delegate { };

		public static void Refresh(this UIElement uiElement)
		{
			// Invoke waits until the dispatcher runs this delegate at Render priority, so queued
			// work at that priority or higher, including rendering, is processed first.
			uiElement.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, EmptyDelegate);
		}
	}

	#endregion Extension Methods
}
namespace UpdateApplication
{
	/// <summary>
	/// Numeric topic ids passed to the help viewer by OpenHelp.
	/// </summary>
	public enum HelpConstants
	{
		Updates = 1527
	}
}
