/*
 * Checks a server for a newer launcher build, downloads what changed, then starts the launcher
 * elevated and closes. Once the window has loaded, it stops running instances and helper
 * processes, opens the local SQLite database through XPO, and posts a version request.
 * CheckForUpdate reconciles the server's file list with local file records and returns the pending
 * entries. GetFiles downloads those entries three at a time into temporary files, copies each into
 * place, extracts its 7z archive, and records the extracted files. The version file is rewritten
 * only when every entry finishes, so a partial run is retried on the next start.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Common;
using SharpCompress.Compressors.Xz;
using SharpCompress.Readers;
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using System.Reflection;
using System.Net.NetworkInformation;
using static DevExpress.Data.Filtering.CriteriaOperator;
using System.Collections;
using Updater.DbModels;
using System.ServiceProcess;

namespace Updater
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Both paths point into the parent of the working directory. A working directory of
		/// C:\App\Updater gives C:\App\version.config. Static initializers read the working
		/// directory once, when the type loads.
		/// </summary>
		static string version_config = GetParent(Directory.GetCurrentDirectory()) + "\\version.config";
		static string launcher_path = GetParent(Directory.GetCurrentDirectory()) + "\\Garagum.exe";
		static string Host_IP = "203.0.113.10";
		static string port = "9393";
		string current_version = "";
		/// <summary>
		/// This is computed from the static fields when the window is constructed.
		/// MainWindow_Loaded rebuilds it after reading local_ip.conf, because this value still
		/// holds the default host.
		/// </summary>
		string HostApi = Host_IP + ":" + port;
		int Port = 32;

		
		/// <summary>
		/// Running total of bytes received across all DownloadFile calls. The progress bar is
		/// driven by BytesDownloadedThisSession instead.
		/// </summary>
		public static long BytesDownloaded
		{
			get;
			private set; 
		}
		public static long BytesDownloadedThisSession
		{
			get;
			private set;
		}

		/// <summary>
		/// Shared list of pending downloads. GetFiles fills it through formatList and afterwards
		/// checks every entry's status before writing the version file.
		/// </summary>
		private static List<FileInfo> downloadFiles;

		IProgress<int> progressReporter;
		private static HttpClient _httpClient;
		public CancellationTokenSource _ctLinked;
		private static IProgress<long> _reportProgressBytes;
		/// <summary>
		/// Throttle limit in bytes per second. ApplySpeedThrottling divides by it, so it must stay
		/// above zero. At this default, an 81920-byte chunk yields a zero delay.
		/// </summary>
		public long MaxDownloadSpeed { get; internal set; } = 9999999999L;
		static float max;
		private Stopwatch watch = null;
		private static GetUpdateModel update_info;
		static double total_downloaded;
		/// <summary>
		/// Static handle to the window's progress bar, assigned in MainWindow_Loaded so that the
		/// progress callback set up in GetFiles can reach it.
		/// </summary>
		public static ProgressBar progressBar;
		public MainWindow()
		{
			InitializeComponent();
			// Startup work waits for Loaded so that the named panels and the progress bar already
			// exist.
			this.Loaded += MainWindow_Loaded;

		}

		string update_request;
		UnitOfWork _uow;
		/// <summary>
		/// Kills every process named 7z and then stops the named Windows service if it is not
		/// already stopped, waiting for each to finish. One try block covers both steps, so a
		/// failure while killing processes skips the service step; the error only reaches the
		/// console.
		/// </summary>
		public static void TerminateProcessesAndDisableService()
		{
			try
			{
				// Terminate processes with the name "7z"
				Process[] processes = Process.GetProcessesByName("7z");
				foreach (Process process in processes)
				{
					process.Kill();
					process.WaitForExit();
					Console.WriteLine($"Terminated process: 7z (ID: {process.Id})");
				}

				// Stop the GaragumNetwork service
				using (ServiceController serviceController = new ServiceController("GaragumNetwork"))
				{
					if (serviceController.Status != ServiceControllerStatus.Stopped)
					{
						serviceController.Stop();
						serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
						Console.WriteLine("GaragumNetwork service stopped.");
					}

					Console.WriteLine("GaragumNetwork service disabled.");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("An error occurred: " + ex.Message);
			}
		}
		/// <summary>
		/// The order matters: stop running processes, open the database, and set up shared state
		/// before CheckForUpdate uses _uow. Then either start downloading or start the launcher
		/// directly.
		/// </summary>
		private  async void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			Utils.CreateApplicationShortcut("Garagum.lnk");
			kill_garagum();
			// Connect sets XpoDefault.DataLayer, which the parameterless UnitOfWork created below
			// relies on, so this call must come first.
			Connect();
			TerminateProcessesAndDisableService();
			downloadFiles = new List<FileInfo>();
			_httpClient = new HttpClient();
			_uow = new UnitOfWork();
			progressBar = progressbar;
			// The path is relative, so it resolves against the working directory. The content only
			// replaces the host if it parses as an IP address after trimming; read errors are
			// logged and the default host is kept.
			string ip_conf_path = "local_ip.conf";
			if (System.IO.File.Exists(ip_conf_path))
			{
				try
				{
					string fileContent = System.IO.File.ReadAllText(ip_conf_path);
					if (IsValidIP(fileContent))
					{
						Host_IP = fileContent.Trim();
					}

				}
				catch (Exception Ex)
				{

					Utils.WriteLog(Ex.Message);
				}
			}
			// Recomputed here because the field initializer captured the host before local_ip.conf
			// was read.
			HostApi = Host_IP + ":" + port;

			var updateModel = await CheckForUpdate();
			Utils.WriteLog(updateModel.app.version.ToString());
			// GetFiles writes the version with WriteLine, so the file holds something like
			// "12\r\n". Trim reduces it to "12" for comparison with the server's integer version.
			if (updateModel.app.version.ToString() != current_version.Trim())
			{
				CheckUpdatePanel.Visibility = Visibility.Hidden;
				UpdatePanel.Visibility = Visibility.Visible;
				// When the list is empty, the update panel stays visible but no download starts.
				if (updateModel.app.files.Count > 0)
				{
					GetFiles(updateModel.app.files, updateModel.app.version);
				}
			}
			else
			{
				try
				{
					// Versions match, so the launcher is started elevated. If the user declines
					// elevation, a Win32Exception is caught, and the updater shuts down either
					// way.
					ProcessStartInfo startInfo = new ProcessStartInfo
					{
						FileName = launcher_path,
						WorkingDirectory = GetParent(Directory.GetCurrentDirectory()),
						Verb = "runas" // This runs the application with elevated privileges
					};

					try
					{
						// Start the process
						Process.Start(startInfo);
					}
					catch (System.ComponentModel.Win32Exception ex)
					{
						// Handle the cancellation of the elevation request
						Console.WriteLine("Error: " + ex.Message);
					}
					Application.Current.Shutdown();
				}
				catch (Exception Ex)
				{

					Utils.WriteLog(Ex.Message);
				}
			}
		}
		static bool IsValidIP(string ip)
		{
			// Trimming removes surrounding whitespace, such as a trailing newline, before parsing.
			return IPAddress.TryParse(ip.Trim(), out _);
		}
		/// <summary>
		/// Terminates every launcher process by name. A process that cannot be killed is logged and
		/// skipped.
		/// </summary>
		private void kill_garagum()
		{
			Process[] processes = Process.GetProcessesByName("Garagum");

			// Iterate through the processes and terminate each one
			foreach (Process process in processes)
			{
				try
				{
					// Terminate the process
					process.Kill();
				}
				catch
				{
					Utils.WriteLog("There is no running " + "Garagum");
				}

			}
		}
		/// <summary>
		/// Opens the SQLite file next to the working directory with XPO, creating the database and
		/// schema when absent.
		/// </summary>
		private void Connect()
		{
			string filepath = System.IO.Directory.GetCurrentDirectory() + "\\" + "Garagum.db";
			string connectionstring = "XpoProvider=SQLite;Data Source=" + filepath;
			// Each pass asks XPO to create the database while the file is missing, and the loop
			// exits once the file exists. A failed attempt is only written to debug output before
			// the next pass.
			while (true)
			{
				if (!System.IO.File.Exists(filepath))
				{
					try
					{
						DevExpress.Xpo.XpoDefault.DataLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(connectionstring, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
					}
					catch (Exception Ex)
					{
						Debug.WriteLine(Ex.Message);
					}

				}
				else
				{
					break;
				}
			}

			try
			{
				DevExpress.Xpo.XpoDefault.DataLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(connectionstring, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
				DevExpress.Xpo.XpoDefault.Session.UpdateSchema();
				Utils.WriteLog("Database connected");
				// Discards the default session used for the schema update. Later database work
				// goes through explicit UnitOfWork objects.
				DevExpress.Xpo.XpoDefault.Session = null;


			}
			catch (DevExpress.Xpo.DB.Exceptions.UnableToOpenDatabaseException)
			{
				// One retry after an open failure. A second failure shows an error dialog and
				// shuts the application down.
				try
				{
					DevExpress.Xpo.XpoDefault.DataLayer = DevExpress.Xpo.XpoDefault.GetDataLayer(connectionstring, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);
					DevExpress.Xpo.XpoDefault.Session.UpdateSchema();
				}
				catch (Exception Ex)
				{
					MessageBox.Show("Maglumatlar bazasyna baglanylmady. Indiki ýalňyşlylar ýüze çykdy " + Ex.Message, "Ýalňyşlyk");
					Application.Current.Shutdown();

				}

			}



		}
		/// <summary>
		/// Reads the entire version file into current_version, leaving the newline in place. An
		/// empty file, or a read failure (logged), gives "0".
		/// </summary>
		private string GetCurrentVersion()
		{
			try
			{
				current_version = "0";
				using (StreamReader sr = new StreamReader(version_config))
				{
					current_version = sr.ReadToEnd();
					if (current_version == "")
					{
						current_version = "0";
					}
					Console.WriteLine("Garagum version number is: " + current_version);
					return current_version;

				}
			}
			catch (Exception e)
			{
				Utils.WriteLog(e.Message);
			}

			return current_version;
		}
		private async Task<GetUpdateModel> CheckForUpdate()
		{
			string randomstring = Utils.randomStringGenerator();
			// The token is a random string followed by the SHA-256 hash of that string plus a
			// fixed salt. The same scheme is used for each download URL.
			string token = randomstring + Utils.sha256_hash(randomstring + "TOKEN_SALT");

			update_info = new GetUpdateModel();
			GetUpdateModel updateModel = new GetUpdateModel { app = new AppContent() };
			update_request = "http://" + Host_IP + ":" + port + "/get_update";
			GetCurrentVersion();
			Utils.WriteLog(current_version);
			// installed_version is 0 when the text is not an integer. It is used for the fallback
			// results that report no change.
			int.TryParse(current_version.Trim(), out int installed_version);

			try
			{
				var request = WebRequest.Create(update_request) as HttpWebRequest;

				request.Timeout = 5000;
				request.Method = "POST";
				request.Headers["Authorization"] = token ?? "";
				request.ContentType = "application/json";

				var cont = new Dictionary<string, string>
			{
				{ "app", "launcher" }
			};

				var message = JsonConvert.SerializeObject(cont);
				message = Utils.Decoder(message);
				var data = Encoding.ASCII.GetBytes(message);
				try
				{
					using (var stream = await request.GetRequestStreamAsync())
					{
						stream.Write(data, 0, data.Length);
					}
					using (var response = request.GetResponse())
					{
						using (var stream = response.GetResponseStream())
						{
							using (var sr = new StreamReader(stream))
							{
								var responseContent = sr.ReadToEnd();
								Debug.Print(responseContent);
								var keyValues = JObject.Parse(responseContent);
								// Any answer other than ok_ok is shown to the user, and the
								// installed version is returned with no files, so the caller
								// starts the launcher without updating.
								if (keyValues["answer"].ToString() != "ok_ok")
								{
									MessageBox.Show(keyValues["answer"].ToString());
									return new GetUpdateModel { app = new AppContent { version = installed_version, files = new List<File>() } };
								}
								var obj = JsonConvert.DeserializeObject<GetUpdateModel>(responseContent);
								List<string> files = new List<string> { };
								List<File> files_to_download = new List<File> { };


								XPCollection<tbl_br_launcher_file> local_files = new XPCollection<tbl_br_launcher_file>(_uow);
								try
								{
									// A local record matches a server file only when the file name
									// (last path segment), modification stamp and size all agree.
									// For example, same name with a new size removes the record
									// here, and it is re-added below as new.
									var itemsToRemove = local_files
									.Where(item1 => !obj.app.files.Any(item2 => item1.file_name == Path.GetFileName(item2.name)
									&& item1.file_m_stamp == item2.modified
									&& item1.file_size == item2.size))
									.ToList();

									// For each stale record, its extracted child files are deleted
									// from disk along with their rows. If a disk delete throws,
									// that child's row is left in place. The parent record is
									// removed last.
									foreach (var item in itemsToRemove)
									{
										var child_files = new XPCollection<tbl_br_child_files_launcher>(_uow, CriteriaOperator.Parse("parent_file_guid=?", item.file_guid));
										List<tbl_br_child_files_launcher> copy_child_files = child_files.ToList();
										foreach (var file in copy_child_files)
										{
											try
											{
												System.IO.File.Delete(file.file_path);
												_uow.Delete(file);

											}
											catch (Exception Ex)
											{
												Utils.WriteLog(Ex.Message);
											}

										}
										item.Delete();
										// Removing the record from the collection keeps it out of
										// the matching below and out of the pending list built
										// afterwards.
										local_files.Remove(item);
									}
									// Find server files that have no identical local record
									IEnumerable<File> itemsToAdd = obj.app.files.Where(item2 =>
									!local_files.Any(item1 => item1.file_name == Path.GetFileName(item2.name)
															  && item1.file_m_stamp == item2.modified
															  && item1.file_size == item2.size));
									Debug.Print(itemsToAdd.Count().ToString());
									foreach (File item in itemsToAdd)
									{
										string base_folder = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
										// Windows paths contain no "/", so IndexOf returns -1 and
										// Substring(0) leaves the path unchanged.
										base_folder = base_folder.Substring(base_folder.IndexOf(@"/") + 1);

										base_folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(base_folder, @"..\"));
										// The first seven "/"-separated segments of the server
										// path are dropped, and the rest is placed under the
										// parent of the executable's folder.
										string LocalDestinationFilename = System.IO.Path.Combine(base_folder, concat_len(item.name, 7));
										System.IO.FileInfo fileInfo_local = new System.IO.FileInfo(LocalDestinationFilename);
										fileInfo_local.Directory.Create();
										tbl_br_launcher_file file = new tbl_br_launcher_file(_uow)
										{
											file_name = Path.GetFileName(item.name),
											file_m_stamp = item.modified,
											file_end_path = item.name,
											file_size = item.size,
											file_status = "not_downloaded",
											file_url_path = item.name,
											file_guid = Guid.NewGuid().ToString(),
											file_local_path = LocalDestinationFilename
										};

										local_files.Add(file);
										item.local_path = LocalDestinationFilename;
										item.url_path = item.name;
										item.guid = file.file_guid;
									}
									// Every record still marked not_downloaded becomes a download
									// entry, including ones left over from earlier failed runs.
									// Here name carries the server path and url_path only the file
									// name.
									foreach (var file in local_files)
									{
										if (file.file_status == "not_downloaded")
										{
											File file_to_download = new File();
											file_to_download.guid = file.file_guid.ToString();
											file_to_download.modified = file.file_m_stamp;
											file_to_download.name = file.file_url_path;
											file_to_download.size = file.file_size;
											file_to_download.url_path = file.file_name;

											files_to_download.Add(file_to_download);
										}
									}

									_uow.CommitChanges();
								}
								catch (Exception Ex)
								{
									Utils.WriteLog(Ex.Message);
								}

								// Runs even when reconciliation threw, saving whatever changed
								// before the failure. _uow is disposed afterwards, so this method
								// can run only once per window.
								_uow.CommitChanges();
								_uow.Dispose();


								// The server's version is returned even when nothing is pending.
								updateModel.app.version = obj.app.version;
								updateModel.app.files = files_to_download;



								return updateModel;

							}
						}
					}
				}
				catch (System.TimeoutException ex_time)
				{
					Utils.WriteLog(ex_time.Message);
					Debug.WriteLine(ex_time.ToString());
				}
				catch (WebException ex_web)
				{
					// An unreachable server or HTTP failure starts the launcher and requests
					// shutdown. Shutdown does not end this method, so execution continues to the
					// fallback at the bottom.
					Utils.WriteLog(ex_web.Message);
					Debug.WriteLine(ex_web.StackTrace);
					ProcessStartInfo startInfo = new ProcessStartInfo
					{
						FileName = launcher_path,
						WorkingDirectory = GetParent(Directory.GetCurrentDirectory()),
						Verb = "runas" // This runs the application with elevated privileges
					};

					Process.Start(startInfo);
					Application.Current.Shutdown();

				}
				catch (Exception Ex)
				{
					// Any other failure is shown to the user, and the installed version is
					// returned, so no update is attempted.
					Utils.WriteLog(Ex.Message);
					MessageBox.Show(Ex.Message);
					return new GetUpdateModel { app = new AppContent { version = installed_version, files = new List<File>() } };
				}
			}
			catch (Exception)
			{
				ProcessStartInfo startInfo = new ProcessStartInfo
				{
					FileName = launcher_path,
					WorkingDirectory = GetParent(Directory.GetCurrentDirectory()),
					Verb = "runas" // This runs the application with elevated privileges
				};

				Process.Start(startInfo);
				Application.Current.Shutdown();
			}
			// Reached after a timeout or after the launch-and-shutdown paths, with version 0 and
			// no files.
			updateModel.app = new AppContent();
			updateModel.app.version = 0;
			updateModel.app.files = new List<File>();
			return updateModel;





		}
		/// <summary>
		/// Downloads, unpacks and records every pending entry with at most three running at once.
		/// Once all tasks end, it writes the new version only if every entry succeeded. It then
		/// starts the launcher and shuts the application down.
		/// </summary>
		public async void GetFiles(List<File> files_to_download, int version)
		{
			_ctLinked = new CancellationTokenSource();
			string db_path = System.IO.Directory.GetCurrentDirectory() + "\\" + "Garagum.db";
			string connectionString = "XpoProvider=SQLite;Data Source=" + db_path;
			DateTime dt1 = DateTime.Now;
			int simultaneousDownloads = 3; // Number of downloads at a time
			var semaphore = new SemaphoreSlim(simultaneousDownloads);
			var downloadTasks = new List<Task>();

			downloadFiles = new List<FileInfo>();
			downloadFiles = formatList(files_to_download, downloadFiles);
			
			// Created on the UI thread, so its handler runs through that thread's context. It
			// accumulates session bytes from every concurrent download into one total.
			_reportProgressBytes = new Progress<long>(value =>
			{
				try
				{
					// Accumulate the progress value and update the progress bar
					BytesDownloadedThisSession += value;

					Application.Current.Dispatcher.Invoke(new Action(() =>
					{
						// Integer division gives whole MiB; for example, 5,500,000 bytes shows as
						// 5, matching the Maximum that formatList sets.
						progressBar.Value = BytesDownloadedThisSession / 1024 / 1024;
					}));
				}
				finally
				{
				}

			});

			int downloaded_count = 0;
			foreach (FileInfo download_file in downloadFiles)
			{
				try
				{
					// Waiting before Task.Run caps the running tasks at three. The fourth
					// iteration waits until a task's finally block releases a slot.
					await semaphore.WaitAsync(); // Wait for a semaphore slot

					var downloadTask = Task.Run(async () =>
					{

						var cancellationToken = _ctLinked.Token; // Get the cancellation token
						cancellationToken.ThrowIfCancellationRequested();
						FileInfo curFile = download_file;
						try
						{
							Utils.WriteLog("Downloading " + curFile.only_file_name + " ");
							try
							{
								// Call the download method for this file
								await DownloadFile(curFile.file_url, curFile.local_file_url, curFile.file_size, _ctLinked.Token);
							}
							catch (OperationCanceledException)
							{
								Console.WriteLine("Download was canceled.");
							}
							catch (Exception Ex)
							{
								Debug.Print(Ex.Message);
								throw;
							}

							// Copies the temporary download into the final path and deletes the
							// temporary file. If the temporary file is missing, an empty file is
							// left at the final path.
							MergeFiles(download_file.local_file_url, curFile.local_file_url + ".temp.gld", true);
							downloaded_count += 1;

							try
							{
								// Entry names are read before extraction because the archive is
								// deleted right afterwards.
								List<string> files_inside = Utils.GetFilesIn7z(curFile.local_file_url);
								// local_file_url is absolute, so Path.Combine returns it
								// unchanged. Appending ..\ and normalising gives the archive's own
								// folder as the extraction target.
								string parent_directory = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, curFile.local_file_url));
								parent_directory = System.IO.Path.GetFullPath(System.IO.Path.Combine(parent_directory, @"..\"));

								Utils.Extract7zFile(curFile.local_file_url, parent_directory);

								try
								{
									System.IO.File.Delete(curFile.local_file_url);
								}
								catch (Exception Ex)
								{
									Utils.WriteLog(Ex.Message);
								}

								Utils.WriteLog(curFile.local_file_url + " unzipping finished");
								// Each task opens its own data layer and UnitOfWork, because _uow
								// was disposed in CheckForUpdate and is not shared across threads.
								IDataLayer dataLayer = XpoDefault.GetDataLayer(connectionString, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);

								// Create a UnitOfWork instance on the newly created data layer
								using (
									UnitOfWork uow = new UnitOfWork(dataLayer))
								{
									foreach (var file in files_inside)
									{
										// Child rows are linked to the parent by guid.
										// CheckForUpdate uses this link to delete extracted files
										// when the parent becomes stale.
										var child_file = new tbl_br_child_files_launcher(uow)
										{
											parent_file_guid = curFile.file_guid,
											file_path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(curFile.local_file_url), file)
										};
										child_file.file_name = System.IO.Path.GetFileName(child_file.file_path);
										uow.Save(child_file);

									}
									await uow.CommitChangesAsync();// ulanan faylyn ichindäki faýlary db sistemäsine sakla
								}

								try
								{
									System.IO.File.Delete(curFile.local_file_url);
								}
								catch (Exception Ex)
								{
									Utils.WriteLog(Ex.Message);
								}


								IDataLayer dataLayer_1 = XpoDefault.GetDataLayer(connectionString, DevExpress.Xpo.DB.AutoCreateOption.DatabaseAndSchema);

								// Create a UnitOfWork instance on the newly created data layer
								using (
									UnitOfWork uow = new UnitOfWork(dataLayer_1))
								{

									// Marking the record as downloaded keeps the next
									// CheckForUpdate from listing it again.
									tbl_br_launcher_file item = uow.FindObject<tbl_br_launcher_file>(CriteriaOperator.Parse("file_guid=?", curFile.file_guid));
									item.file_status = "downloaded";
									uow.Save(item);
									await uow.CommitChangesAsync();
								}

							}
							catch (Exception Ex)
							{
								Utils.WriteLog(Ex.Message);
								throw;
							}
							// This status is what the all-downloaded check after Task.WhenAll
							// reads.
							curFile.status = "downloaded";
							Utils.WriteLog(" " + curFile.local_file_url + " downloaded successfully!");
						}
						catch (Exception ex)
						{
							// Handle any exceptions that occur during file download
							Utils.WriteLog($"Error downloading file {download_file}: {ex.Message}");
						}

						finally
						{
							// The slot is freed in finally so that a failed download still lets
							// the next file start.
							semaphore.Release(); // Release the semaphore slot after download is complete
						}
					}, _ctLinked.Token);



					downloadTasks.Add(downloadTask);
				}
				catch (TaskCanceledException ex)
				{
					Utils.WriteLog(ex.Message);
				}
				catch (Exception ex)
				{
					Debug.Print(ex.ToString());
				}

			}

			try
			{
				await Task.WhenAll(downloadTasks); // Wait for all download tasks to complete
				DateTime dt2 = DateTime.Now;
				Utils.WriteLog($"Downloaded in {(dt2 - dt1).TotalMilliseconds} ms");

				try
				{
					// A single failure leaves the old version on disk, so the next start still
					// sees a difference and retries the records that are still pending.
					if (downloadFiles.All(file => file.status == "downloaded"))
					{
						TextWriter writer = new StreamWriter(version_config);
						writer.WriteLine(version);
						writer.Close();
					}
				}
				catch (Exception e)
				{
					Utils.WriteLog(e.ToString());
				}

				ProcessStartInfo startInfo = new ProcessStartInfo
				{
					FileName = launcher_path,
					WorkingDirectory = GetParent(Directory.GetCurrentDirectory()),
					Verb = "runas" // This runs the application with elevated privileges
				};

				Process.Start(startInfo);
				// The shutdown is marshalled to the UI thread through the dispatcher.
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
				Application.Current.Shutdown();
				}));
			}
			catch (Exception ex)
			{

				Debug.Print(ex.Message);
			}
		}

		/// <summary>
		/// Turns the server entries into FileInfo items, skipping any with operation "deleted". It
		/// sizes the progress bar from their total byte count.
		/// </summary>
		private List<FileInfo> formatList(List<File> files, List<FileInfo> downloadFiles)
		{
			float max_size = 0;
			var newList = files.Where(x => x.operation != "deleted").ToList();
			foreach (var file in newList)
			{
				var pathParts = file.name.Split('/');
				var fileName = pathParts[pathParts.Length - 1];
				FileInfo fileInfo = new FileInfo();

				fileInfo.file_size = file.size.GetValueOrDefault();
				fileInfo.file_url = file.name;
				fileInfo.file_type = "zipped";
				fileInfo.only_file_name = fileName;
				fileInfo.file_guid = file.guid;
				// Only the last path segment is kept, placed under the parent of the working
				// directory. For example, "a/b/pkg.7z" becomes C:\App\pkg.7z, not the nested path
				// CheckForUpdate stored.
				fileInfo.local_file_url = Path.Combine(GetParent(Directory.GetCurrentDirectory()), fileName);

				// A missing size counts as 0. Sizes of 10 MiB and 5 MiB total 15,728,640 bytes,
				// which sets Maximum to 15.
				max_size = max_size + fileInfo.file_size;
				if (!fileInfo.file_url.Contains(".7z"))
				{
					fileInfo.file_type = "not_zipped";
				}
				downloadFiles.Add(fileInfo);
			}
			Application.Current.Dispatcher.Invoke(new Action(() =>
			{
				progressbar.Maximum = max_size / 1024 / 1024;
				txtPercentCurrent.Visibility = Visibility.Visible;
				txtPercentMax.Visibility = Visibility.Visible;
			}));

			return downloadFiles;
		}

		/// <summary>
		/// Streams one file from the server into outputpath plus ".temp.gld" in 81920-byte chunks.
		/// Each chunk is reported to both progress totals and may be throttled. Errors are logged
		/// and rethrown to the caller.
		/// </summary>
		private async Task DownloadFile(string fileUrl, string outputpath, float file_size, CancellationToken cancellationToken)
		{
			try
			{
				string randomstring = Utils.randomStringGenerator();
				string token = randomstring + Utils.sha256_hash(randomstring + "TOKEN_SALT");
				IProgress<int> progressReporter = new Progress<int>(value =>
				{
					BytesDownloaded += value;
					_reportProgressBytes.Report(value);
				});
				Debug.WriteLine(string.Format("downloading {0} - {1} KB  - {2}", outputpath, file_size / 1024, fileUrl));

				string tempFile = outputpath + ".temp.gld";

				var data = new Dictionary<string, string>
				{
					{ "path", fileUrl ?? "" }

				};
				var message = JsonConvert.SerializeObject(data);

				var connRequest = new HttpRequestMessage
				{
					RequestUri = new Uri("http://" + HostApi + "/download_app/" + token + "/" + fileUrl),
					Method = HttpMethod.Get,
				};
				// ResponseHeadersRead returns once headers arrive, so the body is read chunk by
				// chunk instead of being buffered whole.
				using (var connResponse = await _httpClient.SendAsync(connRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
				{
					connResponse.EnsureSuccessStatusCode();

					const int bufferSize = 81920;
					var buffer = new byte[bufferSize];
					Stopwatch stopwatch = new Stopwatch();
					long bytesReceived = 0;

					using (var writeStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
					using (var httpStream = await connResponse.Content.ReadAsStreamAsync())
					{
						int bytesRead;
						while ((bytesRead = await httpStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
						{
							cancellationToken.ThrowIfCancellationRequested();
							// The stopwatch times only the write and report for each chunk, not
							// the network read; it is reset after every chunk.
							stopwatch.Start();

							await writeStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);

							progressReporter.Report(bytesRead);
							bytesReceived += bytesRead;

							// Apply the speed throttling logic here
							ApplySpeedThrottling(stopwatch, bytesRead, cancellationToken);
							stopwatch.Reset();
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Log the exception and let the caller skip this file
				Utils.WriteLog(ex.Message);
				throw;
			}


		}
		/// <summary>
		/// Sleeps for the shortfall between the time a chunk should take at MaxDownloadSpeed and
		/// the time it took. At 1,048,576 bytes/s, an 81920-byte chunk should take 78 ms; with 10
		/// ms elapsed, the method sleeps 68 ms.
		/// </summary>
		private void ApplySpeedThrottling(Stopwatch stopwatch, long bytesRead, CancellationToken cancellationToken)
		{
			// Calculate the expected time for the read data amount at the target speed
			long targetSpeed = MaxDownloadSpeed;
			long delayMs = bytesRead * 1000 / targetSpeed;

			// Get the elapsed time from the stopwatch
			long elapsedMs = stopwatch.ElapsedMilliseconds;
			long sleepTimeMs = delayMs - elapsedMs;

			if (sleepTimeMs > 0)
			{
				Utils.WriteLog($"Throttling: Sleeping for {sleepTimeMs} ms");
				// Apply the throttling by waiting until the desired speed is reached
				Task.Delay((int)sleepTimeMs, cancellationToken).Wait(cancellationToken);
			}

		}

		/// <summary>
		/// Returns the parent directory's full path, such as C:\App for C:\App\Updater. A null,
		/// empty or invalid path is logged and yields an empty string.
		/// </summary>
		static string GetParent(string path)
		{
			string path_to_return = "";
			try
			{
				DirectoryInfo directoryInfo = Directory.GetParent(path);
				path_to_return = directoryInfo.FullName;
				Utils.WriteLog(directoryInfo.FullName);
			}
			catch (ArgumentNullException)
			{
				Utils.WriteLog("Path is a null reference.");
			}
			catch (ArgumentException)
			{
				Utils.WriteLog("Path is an empty string, contains only white spaces, or contains invalid characters.");
			}
			return path_to_return;
		}

		/// <summary>
		/// Strips text up to and including the first "/" lvl times. With lvl 7,
		/// "a/b/c/d/e/f/g/h/x.7z" becomes "h/x.7z". A string without "/" is returned unchanged,
		/// because IndexOf's -1 plus 1 is 0.
		/// </summary>
		public static string concat_len(string url_str, int lvl)
		{
			string concated_str = url_str;
			for (int i = 0; i < lvl; i++)
			{
				concated_str = concated_str.Substring(concated_str.IndexOf(@"/") + 1);
			}
			return concated_str;
		}
		/// <summary>
		/// Overwrites local_file with a byte-for-byte copy of temp_file in 4096-byte blocks. When
		/// deleteSource is true, it then deletes the temporary file, logging any delete failure to
		/// the console.
		/// </summary>
		private static void MergeFiles(string local_file, string temp_file, bool deleteSource = true)
		{
			FileStream outFile = new FileStream(local_file, FileMode.Create, FileAccess.Write);
			var writer = new BinaryWriter(outFile);
			if (!System.IO.File.Exists(temp_file))
			{
				writer.Dispose();
				return;
			}
			FileStream inFile = new FileStream(temp_file, FileMode.Open);
			var reader = new BinaryReader(inFile);
			int read;
			byte[] bytes = new byte[4096];

			while ((read = reader.Read(bytes, 0, bytes.Length)) > 0)
			{
				writer.Write(bytes, 0, read);

			}

			reader.Dispose();
			inFile.Dispose();
			outFile.Dispose();
			writer.Dispose();
			if (deleteSource)
			{
				try
				{
					System.IO.File.Delete(temp_file);
					writer.Dispose();
				}
				catch (Exception Ex)
				{
					Console.WriteLine(Ex.Message);
				}

			}
			Debug.WriteLine($"{temp_file} file merged");
		}
	}


}
