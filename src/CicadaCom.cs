using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Rebex.Net;
using Rebex.TerminalEmulation;
using TesterInterfaceBase;
using TesterInterfaceBase.Communication;
using static TesterInterfaceBase.Log;

namespace TesterCicada
{
	public partial class CicadaCom : IDisposable
	{
		protected TesterConnectInfo m_connectedTester;
		protected bool m_connected;
		protected static string m_name;
		protected static string m_password;
		protected static string m_privateKey;
		protected static string m_versivPEM;
		protected static string m_pinCode;
		protected string m_ip;
		protected Ssh m_ssh;
		protected Shell m_shell;
		protected bool m_pinNeeded;
		protected Scp[] m_scp;

		protected static int m_timeout = 5000;

		protected static int m_fileReadBlockSize = 12;

		protected static int m_writeSize;

		protected static UpdateUIProgress m_updateProgress;

		protected List<ImportKeyList> m_importKeys;
		protected static Mutex m_mutex;

		protected List<string> m_ipAddresses;

		public CicadaCom()
		{
			m_pinNeeded = true;
			m_ipAddresses = null;
			m_ssh = null;
			m_shell = null;
			m_scp = null;
			m_updateProgress = null;
			// m_mutex is static and shared by all instances, so it is created once and a new
			// instance never replaces the mutex that FileReadDone is holding.
			if (m_mutex == null) {
				m_mutex = new Mutex();
			}
		}

		~CicadaCom()
		{
			Close();
		}

		public void Close()
		{
			if (m_ssh != null) {
				try {
					m_ssh.Disconnect();
				} catch (Exception e) {
					ExceptionMsg(e, "CicadaCom Close");
				} finally {
					// The fields are cleared even if Disconnect throws, so a later connect always
					// starts from new clients.
					m_ssh = null;
					m_shell = null;
					m_scp = null;
				}
			}
			m_connected = false;
		}

		/// <summary>
		/// Connect to CiCada tester with connectionInfo settings
		/// </summary>
		/// <param name="testerInfo">Connection info from tester finder</param>
		/// <returns>Tells if connection is successful</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool CicadaConnect(TesterConnectInfo testerInfo)
		{
			// An existing live connection is kept, and testerInfo is then ignored.
			// m_connectedTester is cleared before Close and set only after it.
			if (m_connectedTester == null || !m_connected) {
				m_connectedTester = null;
				Close();
				m_connectedTester = testerInfo;
				OpenCurrentTester();
			}
			return m_connected;
		}

		/// <summary>
		/// Check if connection with Ssh server is open
		/// </summary>
		/// <returns>Tells if connection is open with Ssh server</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsConnected()
		{
			return m_connected;
		}

		/// <summary>
		/// Check if connection with Ssh server is still open
		/// </summary>
		/// <returns>True when connected</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool CheckConnect()
		{
			return CheckConnect(false);
		}

		/// <summary>
		/// Check if connection with Ssh server is still open
		/// </summary>
		/// <returns>True when connected</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool CheckConnect([MarshalAs(UnmanagedType.U1)] bool force_verify_connect)
		{
			const int maxTries = 2;
			int n;

			// try to connect to TS up to maxTries times
			for (n = 0; n < maxTries; n++) {
				try {
					if (force_verify_connect) {
						if (m_ssh != null) {
							try {
								SshConnectionState state = m_ssh.GetConnectionState();
								m_connected = state != null ? state.Connected : false;
							} catch (Exception e) {
								ExceptionMsg(e, "CheckConnect");
								m_connected = false;
							}
							// A dead session is closed so OpenCurrentTester starts from empty
							// clients.
							if (!m_connected) {
								Close();
							}
						}
					}
				} catch (Exception e) {
					ExceptionMsg(e, "CheckConnect");
					m_connected = false;
				}
				if (m_connected) break;
				OpenCurrentTester();
			}
			return m_connected;
		}

		/// <summary>
		/// Find all TesterStation or Mantis with model search and serial number
		/// </summary>
		/// <returns>Array of TS info</returns>
		public TesterConnectInfo[] FindAttachedTesters()
		{
			int n;
			int tsIndex;
			const int maximumTS = 5;
			int timeMs;
			string ipAddress, ipRoot;
			TesterModel m;
			const int PingTryNumber = 2;
			string sInfo;
			sysinfo si;
			sysinfo.instrument[] list;
			sysinfo.instrument item;
			sysinfo.instrument.component cp;
			sysinfo.instrument.component.moduleItem[] hwM;
			sysinfo.instrument.component.item[] sw;
			string strVersion = null;
			string name = null;
			string serial = null;
			Ssh ssh = null;
			SshConnectionState conn = null;
			Shell shell = null;

			m_ipAddresses = null;
			int numberPings = 5;
			timeMs = 100;
			// The link-local root can be set through TESTER_IP_ROOT, e.g. "127.0.0." for a local test.
			ipRoot = Environment.GetEnvironmentVariable("TESTER_IP_ROOT") ?? "169.254.222.";
			int firstRootNumber = 2;
			TesterConnectInfo[] tsArray = new TesterConnectInfo[maximumTS];
			// search valid IP addresses in the link-local range
			if (m_ipAddresses == null) {
				m_ipAddresses = new List<string>();
				// If IP address is known, ping the IP directly first
				if (!string.IsNullOrEmpty(m_ip)) {
					Ping pingAuto = new Ping();
					try {
						PingReply pingit = pingAuto.Send(m_ip, 100);

						if (pingit != null && pingit.Status == IPStatus.Success) {
							m_ipAddresses.Add(m_ip);
						}
					} catch (Exception) {
					}
				}
				for (n = 0; n < numberPings; n++) {
					// Candidate hosts are ipRoot plus 2, 10, 18, 26 and 34, which is 2 + n * 8 for
					// n = 0 to 4.
					int rootNumber = firstRootNumber + n * 8;
					ipAddress = ipRoot + rootNumber;
					// The known IP was already pinged above, so it is skipped to avoid adding it
					// twice.
					if (ipAddress == m_ip) continue;

					Ping pingSender = new Ping();
					int tryNumber = 1;
					// Each host is pinged up to PingTryNumber times and stops at the first
					// success. Ping exceptions count as a failed try.
					while (tryNumber <= PingTryNumber) {
						try {
							PingReply pingit = pingSender.Send(ipAddress, timeMs);

							if (pingit != null && pingit.Status == IPStatus.Success) {
								m_ipAddresses.Add(ipAddress);
								break;
							}
						} catch (Exception) {
						}
						tryNumber += 1;
					}
				}
			}

			// Look for addresses with valid Ssh server
			int ipCount = m_ipAddresses.Count;
			tsIndex = 0;
			for (n = 0; n < m_ipAddresses.Count; n++) {
				ipAddress = m_ipAddresses[n];
				conn = null;
				try {
					ssh = null;
					shell = null;
					// Each reachable address gets its own temporary SSH connection. m_connected is
					// left to the current session, and set only when this one becomes it.
					bool connected = SshConnect(ref ssh, ref conn, ref shell, ipAddress);
					if (connected) {
						sInfo = null;
						if (shell != null) {
							shell.SendCommand("sysinfo");
							sInfo = shell.ReadAll();
						}
						// Only the first instrument in the sysinfo reply is used. A reply without
						// sw components produces no entry for that address.
						si = GetSysinfo(sInfo);
						if (si != null) {
							list = si.instruments;
							if (list != null) {
								if (list.Length > 0) {
									item = list[0];
									cp = item.components;
									if (cp != null) {
										sw = cp.sw;
										if (sw != null) {
											if (sw.Length > 0) {
												strVersion = sw[0].rev;
											} else {
												strVersion = "";
											}
											string updateDate = item.last_update;
											serial = item.serial_number;
											name = item.model;
											string config = item.config;
											// tsArray holds maximumTS entries. A sixth responding
											// tester would throw here and be skipped by the catch
											// below.
											tsArray[tsIndex] = new TesterConnectInfo();
											tsArray[tsIndex].Port = ipAddress;
											tsArray[tsIndex].Parameter = "";
											tsArray[tsIndex].SerialNumber = serial;
											// Only for CICADA
											tsArray[tsIndex].Platform = ResultPlatform.Cicada;
											// "v2" is set only for these two model names. Every
											// other model gets "v1".
											tsArray[tsIndex].Context = (name == "Mantis2" || name == "Dragonfly2") ? "v2" : "v1";
											m = TesterModel.TS3499;
											if (name == "Dragonfly") {
												m = TesterModel.Dragonfly;
											} else if (name == "Dragonfly2") {
												m = TesterModel.Dragonfly2;
											} else {
												// For models other than the Dragonfly names, the
												// model is taken from the first hardware module's
												// number. A number outside 100 to 499 keeps the
												// TS3499 default. A non-numeric number throws, and
												// the address is skipped.
												hwM = si.instruments[0].components.hw_modules;
												if (hwM != null) {
													if (hwM.Length > 0) {
														string modelString = hwM[0].model;
														if (!string.IsNullOrEmpty(modelString)) {
															int model = int.Parse(modelString);
															if (model >= 300 && model < 500) {
																m = TesterModel.Mantis;
															} else if (model >= 200 && model < 300) {
																m = TesterModel.TS3003;
															} else if (model >= 100 && model < 200) {
																m = TesterModel.TS3000;
															}
														}
													}
												}
											}
											tsArray[tsIndex].Model = m;
											tsArray[tsIndex].Main = !string.IsNullOrEmpty(config) && config == "main";
											tsArray[tsIndex].SoftwareVersion = updateDate;
											tsIndex += 1;
										}
									}
								}
							}
						}
						// With exactly one reachable address, its connection becomes the current
						// one instead of being closed. tsArray[0] may be null if sysinfo could not
						// be parsed.
						if (ipCount == 1) {
							// A session already open is closed before this one replaces it.
							Close();
							m_connectedTester = tsArray[0];
							m_connected = true;
							m_ssh = ssh;
							m_shell = shell;
							SetTimeout(0);
						} else {
							if (ssh != null) {
								ssh.Disconnect();
							}
							if (shell != null) {
								shell.Close();
							}
						}
						// Addresses that answered SSH are removed from m_ipAddresses. n-- keeps
						// the loop on the next element after the shift, so the list keeps only
						// addresses that failed to connect.
						m_ipAddresses.RemoveAt(n);
						n--;
					}
				} catch (Exception e) {
					// conn stays null when SshConnect itself failed, so unreachable SSH servers
					// are not logged.
					if (conn != null) {
						ExceptionMsg(e, "CicadaCom FindAttachedTesters");
						// The temporary connection is closed as it would be after a normal pass.
						if (ssh != m_ssh) {
							ssh.Disconnect();
							if (shell != null) {
								shell.Close();
							}
						}
					}
				}
			}
			// The array is trimmed to the number of testers found. null is returned when none were
			// found, never an empty array.
			if (tsIndex > 0) {
				if (tsIndex < maximumTS) {
					Array.Resize(ref tsArray, tsIndex);
				}
				return tsArray;
			}
			return null;
		}

		// Abstract
		public virtual TesterModel ReadModel()
		{
			return 0;
		}

		/// <summary>
		/// Return serial number of the current selected Tester, or empty string if invalid
		/// </summary>
		/// <returns>Serial number or empty string</returns>
		public string GetSerialNumber()
		{
			var tc = m_connectedTester;
			return (tc != null) ? tc.SerialNumber : "";
		}

		public string SendCwizCmd(string command)
		{
			string reply = null;
			if (m_connected) {
				if (!string.IsNullOrEmpty(command)) {
					if (m_ssh != null && m_shell != null) {
						const  int maxRetries = 2;
						// Retry happens only while reply is null. Exceptions return at once, so a
						// second try occurs only if ReadAll returned null.
						for (var retry = 0; retry < maxRetries && reply == null; retry++) {
							try {
								// Output left in the shell from earlier commands is read and
								// dropped first, so the reply contains only this command's output.
								m_shell.ReadAll();
								m_shell.SendCommand(command);
								reply = m_shell.ReadAll();
							} catch (SocketException e) {
								ExceptionMsg(e, "SendCwizCmd");
								Close();
								return null;
							} catch (Exception e) {
								ExceptionMsg(e, "SendCwizCmd");
								return null;
							}
						}
					}
				}
			}
			return reply;
		}

		public string SendCwizCmdQuick(string command)
		{
			string reply = null;
			if (m_connected) {
				if (!string.IsNullOrEmpty(command)) {
					if (m_ssh != null) {
						const  int maxRetries = 2;
						for (var retry = 0; retry < maxRetries && reply == null; retry++) {
							try {
								m_shell.ReadAll();
								m_shell.SendCommand(command);
								// Only the first reply line is read. This method also does not
								// check m_shell for null, unlike SendCwizCmd.
								reply = m_shell.ReadLine();
							} catch (SocketException e) {
								Close();
								ExceptionMsg(e, "SendCwizCmdQuick");
								return null;
							} catch (Exception e) {
								ExceptionMsg(e, "SendCwizCmdQuick");
								return null;
							}
						}
					}
				}
			}
			return reply;
		}

		public void SetIp(string ip)
		{
			m_ip = ip;
		}

		public void SetUserCred(string username, string password, string privateKey, string versivPEM)
		{
			m_name = username;
			m_password = password;
			m_privateKey = privateKey;
			m_versivPEM = versivPEM;
		}

		public List<string> getIpAddressesFound()
		{
			return m_ipAddresses;
		}

		public void setIpAddressesFound(List<string> ip)
		{
			m_ipAddresses = ip;
		}

		/// <summary>
		/// Set the UI lock screen
		/// </summary>
		/// <param name="lock">Lock or unlock the screen</param>
		/// <returns>The tester state of the UI lock sreen</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool CicadaLockScreen([MarshalAs(UnmanagedType.U1)] bool @lock)
		{
			if (CheckConnect(true)) {
				// This command avoid powerdown
				SendCwizCmdQuick("deferpowerdown");
				string cmd;
				if (@lock == true) {
					cmd = "uilock 1";
				} else {
					cmd = "uilock 0";
				}
				SendCwizCmd(cmd);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Escapes a path so that it can be placed between double quotes in a shell command
		/// </summary>
		/// <param name="path">The path to escape</param>
		/// <returns>The escaped path</returns>
		protected static string EscapeShellPath(string path)
		{
			// The backslash is escaped first so the backslashes added for quote, dollar and
			// backtick are not doubled. The result is meant only for placement inside double
			// quotes.
			return path.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
		}

		/// <summary>
		/// Get a list of all files in the specified directory
		/// </summary>
		/// <param name="srcPath">The directory to list files for</param>
		/// <returns>Array of dirEntry objects of files in the source path</returns>
		public dirEntry[] DirList(string srcPath)
		{
			if (!m_connected) return null;
			dirEntry[] dirArray = null;
			string listContent = null;
			if (!string.IsNullOrEmpty(srcPath)) {
				// -Q quotes file names, so the name is taken between the first pair of quotes on
				// each line.
				string command = "ls -lQ \"" + EscapeShellPath(srcPath) + "\"";
				listContent = SendCwizCmd(command);
				if (!string.IsNullOrEmpty(listContent)) {
					if (listContent.Contains("No such file")) return null;
					string fileLines;
					List<string> fileDirList = new List<string>();
					List<int> fileSizeList = new List<int>();
					if (!string.IsNullOrEmpty(listContent)) {
						do {
							int nLine = listContent.IndexOf("\n");
							if (nLine < 0) break;
							// parse out one line
							fileLines = listContent.Substring(0, nLine);
							listContent = listContent.Substring(nLine + 1);

							// Lines of 50 characters or fewer, such as the "total" header, are
							// skipped. The first four columns of each listing line (mode, links,
							// owner and group) are dropped so the size is the first field left,
							// whatever the width of each column.
							if (fileLines != null && fileLines.Length > 50) {
								string[] columns = fileLines.Split(new char[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries);
								fileLines = columns.Length == 5 ? columns[4] : null;
								if (fileLines != null) {
									// remove white space at the start
									fileLines = fileLines.TrimStart();

									if (fileLines != null) {
										int fileNumberEnd = fileLines.IndexOf(" ");
										if (fileNumberEnd >= 0) {
											// number before first space is file size; a size that an int
											// cannot hold (2 GB and over) leaves the file out
											int size;
											if (!int.TryParse(fileLines.Substring(0, fileNumberEnd), out size)) continue;
											fileSizeList.Add(size);
											int filenameStart = fileLines.IndexOf("\"");
											if (filenameStart >= 0) {
												// filename in quotes
												string filename = fileLines.Substring(filenameStart + 1);
												if (!string.IsNullOrEmpty(filename)) {
													int filenameEnd = filename.IndexOf("\"");
													if (filenameEnd >= 0) {
														filename = filename.Substring(0, filenameEnd);
														if (!string.IsNullOrEmpty(filename)) {
															fileDirList.Add(filename);
														}
													}
												}
											}
										}
									}
								}
							}
							// continue until reply is empty
						} while (!string.IsNullOrEmpty(listContent));
					}
					// Sizes are added before the name is checked, so the counts can differ. When
					// they do, the pairing is uncertain and null is returned.
					if (fileDirList.Count > 0 && fileDirList.Count == fileSizeList.Count) {
						dirArray = new dirEntry[fileDirList.Count];
						for (int t = 0; t < fileDirList.Count; t++) {
							dirArray[t] = new dirEntry();
							dirArray[t].name = fileDirList[t];
							dirArray[t].fileSize = fileSizeList[t];
						}
					}
				}
			}
			return dirArray;
		}
		/// <summary>
		/// Delete the specified file
		/// </summary>
		/// <param name="filePath">Path to the file to delete</param>
		/// <returns>True for success, false for failure</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool DelFile(string filePath)
		{
			if (m_connected) {
				if (!string.IsNullOrEmpty(filePath)) {
					string retStr = SendCwizCmd("rm \"" + EscapeShellPath(filePath) + "\"");
					// Success is an empty reply, since rm and mkdir print nothing when they
					// succeed.
					if (retStr != null && retStr.Length == 0) return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Creates a directory in the specified path
		/// </summary>
		/// <param name="folderPath">The path to create the directory in</param>
		/// <returns>True for success, false for failure</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool MkDir(string folderPath)
		{
			if (m_connected) {
				if (!string.IsNullOrEmpty(folderPath)) {
					string retStr = SendCwizCmd("mkdir \"" + EscapeShellPath(folderPath) + "\"");
					if (retStr != null && retStr.Length == 0) return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Write a file from disk
		/// </summary>
		/// <param name="pcPath">The full path to the file on the pc</param>
		/// <param name="testerPath">Destination path to the file on the tester</param>
		/// <returns>True on success, false for failure</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool WriteFile(string pcPath, string testerPath)
		{
			FileStream fs;
			byte[] data;
			bool writeSuccess = false;
			// An empty local file is not sent and gives false. The FileStream is closed on every
			// path, a failed read included.
			using (fs = new FileStream(pcPath, FileMode.Open, FileAccess.Read)) {
				if (fs != null && fs.Length > 0) {
					data = new byte[fs.Length];
					fs.Read(data, 0, (int)fs.Length);
					fs.Close();
					MemoryStream memoryStream = new MemoryStream(data);
					writeSuccess = WriteMemory(memoryStream, testerPath, null);
				}
			}
			return writeSuccess;
		}


		/// <summary>
		/// Write data into the path specified
		/// </summary>
		/// <param name="ms">Data of the file (must NOT be null)</param>
		/// <param name="dstFile">Path</param>
		/// <param name="progressUI">Progress callback, may be null</param>
		/// <returns>True on success, false for failure</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool WriteMemory(MemoryStream ms, string dstFile, UpdateUIProgress progressUI)
		{
			string path = null;
			bool writeSuccess = false;
			if (CheckScp() && ms != null && ms.Length > 0 && !string.IsNullOrEmpty(dstFile)) {
				StartContext("Cicada: WriteMemory to tester");
				try {
					// m_writeSize is the divisor used by OnTransferProgress. It is set before
					// PutFile so progress can be reported during the transfer. The cast to int
					// assumes the data is under 2 GB.
					m_writeSize = (int)ms.Length;
					// A non-empty m_pinCode is prefixed directly to the tester path, with no
					// separator added.
					if (!string.IsNullOrEmpty(m_pinCode)) {
						path = m_pinCode + dstFile;
					} else {
						path = dstFile;
					}
					m_updateProgress = progressUI;
					m_scp[0].PutFile(ms, path);
					// The callback is cleared only on success. After an exception m_updateProgress
					// still points to progressUI until the next transfer sets it.
					m_updateProgress = null;
					writeSuccess = true;
				} catch (Exception e) {
					// Output debug for connection probleme
					// After a failed write the SSH session is dropped and the clients are
					// discarded. The next CheckScp then reconnects and rebuilds them.
					Ssh ssh = m_ssh;
					if (ssh != null) {
						ssh.Disconnect();
					}
					m_scp[0] = null;
					m_scp = null;
					string context = string.Format("DestinationFile={0}", dstFile);
					ErrMsg("SCP exception: " + e.Message, context);
				} finally {
					EndContext();
				}
			}
			return writeSuccess;
		}

		/// <summary>
		/// Read file and writes it to the PC
		/// </summary>
		/// <param name="testerPath">Path to the file of the Tester</param>
		/// <param name="pcPath">Path to the file on the PC</param>
		/// <returns>True on success, false for failure</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool ReadFile(string testerPath, string pcPath)
		{
			byte[] data;
			FileStream fs;
			bool fileSuccess = false;
			data = ReadMemory(testerPath);
			if (data != null && data.Length > 0) {
				// Nothing is written, and no file is created, when the read returned no data.
				// The FileStream is closed even when the write fails.
				using (fs = new FileStream(pcPath, FileMode.Create, FileAccess.Write)) {
					if (fs != null) {
						fileSuccess = true;
						fs.Write(data, 0, data.Length);
						fs.Close();
					}
				}
			}
			return fileSuccess;
		}

		/// <summary>
		/// Read a file on the device and returns the data
		/// </summary>
		/// <param name="srcFile">Source file location on the device</param>
		/// <param name="progressUI">Progress callback, may be null</param>
		/// <returns>Data of the file, or null on failure</returns>
		public byte[] ReadMemory(string srcFile, UpdateUIProgress progressUI)
		{
			string path = null;
			MemoryStream memoryStream = null;
			byte[] data = null;
			if (!string.IsNullOrEmpty(srcFile)) {
				StartContext("Cicada: ReadMemory from tester");
				try {
					if (CheckScp()) {
						m_writeSize = 0;
						m_updateProgress = progressUI;
						if (!string.IsNullOrEmpty(m_pinCode)) {
							path = m_pinCode + srcFile;
						} else {
							path = srcFile;
						}
						memoryStream = new MemoryStream();
						try {
							m_scp[0].GetFile(path, memoryStream);
							if (memoryStream.Length > 0) {
								data = memoryStream.ToArray();
							}
						} finally {
							// Only the local reference is cleared here; the stream itself is not
							// closed.
							memoryStream = null;
						}
						// There is warnings for connection problems
						Ssh ssh = m_ssh;
						// GetFile may succeed while the server closes the session. This is logged,
						// but the data read is still returned.
						if (ssh == null || m_scp == null || m_scp[0] == null || !ssh.Session.Connected) {
							string context = string.Format("SourceFile={0}", srcFile);
							ErrMsg("Connection closed by server after file read", context);
						}
					} else {
						return null;
					}
				} catch (Exception e) {
					// Clearing m_scp makes the next CheckScp create fresh clients.
					m_scp = null;
					data = null;
					string context = string.Format("SourceFile={0}", srcFile);
					ErrMsg("SCP exception: " + e.Message, context);
				} finally {
					EndContext();
				}
			}
			return data;
		}

		public byte[] ReadMemory(string srcFile)
		{
			return ReadMemory(srcFile, null);
		}

		/// <summary>
		/// Read a filegroup from the device
		/// </summary>
		/// <param name="fileGroup">FileCopyGroup with the list of files to read</param>
		/// <returns>True when the file group is finished</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool ReadFileGroup(FileCopyGroup fileGroup)
		{
			int i;
			string path = null;
			if (fileGroup != null) {
				List<FileCopyInfo> copyList = fileGroup.m_fileList;
				if (copyList != null && copyList.Count > 0) {
					try {
						m_writeSize = 0;
						if (!CheckScp()) {
							return false;
						}
						int fileNum = fileGroup.m_fileList.Count;
						// Groups larger than m_fileReadBlockSize are not read at all. Each file i
						// uses m_scp[i], so i must stay below the number of clients.
						if (fileNum <= m_fileReadBlockSize) {
							for (i = 0; i < fileNum; i++) {
								// A failed reconnect marks only this file as done with null data.
								// The rest of the group is still tried, so GroupFinished can still
								// report completion.
								if (!CheckScp()) {
									string context = string.Format("SourceFile={0}", fileGroup.m_fileList[i].m_path);
									ErrMsg("Failed to reconnect before file read", context);
									fileGroup.m_fileList[i].m_data = null;
									fileGroup.m_fileList[i].m_done = true;
									continue;
								}
								MemoryStream memoryStream = new MemoryStream();
								fileGroup.m_fileList[i].m_stream = memoryStream;
								try {
									if (!string.IsNullOrEmpty(m_pinCode)) {
										path = m_pinCode + fileGroup.m_fileList[i].m_path;
									} else {
										path = fileGroup.m_fileList[i].m_path;
									}
									m_scp[i].GetFile(path, fileGroup.m_fileList[i].m_stream);
									fileGroup.m_fileList[i].m_done = true;
									if (fileGroup.m_fileList[i].m_stream.Length > 0) {
										byte[] data = fileGroup.m_fileList[i].m_stream.ToArray();
										fileGroup.m_fileList[i].m_data = data;
										fileGroup.m_fileList[i].m_stream.Close();
									}
								} catch (ScpException e) {
									string context = string.Format("SourceFile={0}", fileGroup.m_fileList[i].m_path);
									ErrMsg("SCP exception: " + e.Message, context);
									fileGroup.m_fileList[i].m_data = null;
									fileGroup.m_fileList[i].m_done = true;
								}
							}
						}
						return fileGroup.GroupFinished();
					} catch (Exception e) {
						ExceptionMsg(e, "CicadaCom ReadFileGroup");
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns a sysinfo from a JSON received by the tester
		/// </summary>
		/// <param name="sInfo">The JSON string</param>
		/// <returns>Sysinfo from sInfo</returns>
		protected sysinfo GetSysinfo(string sInfo)
		{
			if (!string.IsNullOrEmpty(sInfo)) {
				// Text before the first brace and after the last one is cut off, so the shell
				// prompt and echo around the JSON are ignored.
				int n;
				n = sInfo.IndexOf('{');
				if (n > 0) {
					sInfo = sInfo.Substring(n);
				}
				n = sInfo.LastIndexOf('}');
				if (n > 0) {
					sInfo = sInfo.Substring(0, n + 1);
				}
				sysinfo si = null;
				try {
					si = (sysinfo)Newtonsoft.Json.JsonConvert.DeserializeObject(sInfo, typeof(sysinfo));
				} catch (Exception e) {
					ExceptionMsg(e, "CicadaCom GetSysinfo");
				}
				// instruments being null after parsing would throw here.
				if (si != null && si.instruments.Length > 0) {
					return si;
				}
			}
			return null;
		}

		/// <summary>
		/// Return true if connected to Tester, or open Ssh, Shell and Scp clients
		/// </summary>
		/// <returns>True when connected</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		protected bool OpenCurrentTester()
		{
			m_connected = false;
			if (m_connectedTester != null) {
				string ipAddress;
				StartContext("Connecting to Cicada tester");
				try {
					ipAddress = m_connectedTester.Port;
					try {
						// A failed ping skips SSH entirely. The 100 ms timeout keeps reconnect
						// attempts short.
						PingReply pingit = new Ping().Send(ipAddress, 100);
						if (pingit != null && pingit.Status == IPStatus.Success) {
							SshConnectionState conn = null;
							m_connected = SshConnect(ref m_ssh, ref conn, ref m_shell, ipAddress);
						}
					} catch (Exception e) {
						ExceptionMsg(e, "OpenCurrentTester");
						m_connected = false;
						m_ssh = null;
						m_shell = null;
					}
					if (m_connected) {
						// Keep 5 seconds timeout
						SetTimeout(0);
					} else {
						string context = string.Format("IP Address={0}", ipAddress);
						ErrMsg("Failed to connect", context);
						Ssh ssh = m_ssh;
						if (ssh != null) {
							ssh.Disconnect();
						}
					}
				} catch (Exception e) {
					ExceptionMsg(e, "OpenCurrentTester");
				} finally {
					EndContext();
				}
			}
			return m_connected;
		}

		/// <summary>
		/// Open a Ssh session to the tester on port 22 and start its shell
		/// </summary>
		/// <param name="ssh">Receives the Ssh client</param>
		/// <param name="conn">Receives the connection state, once connected</param>
		/// <param name="shell">Receives the shell, once connected</param>
		/// <param name="ip">Tester IP address</param>
		/// <returns>True when connected</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		protected static bool SshConnect(ref Ssh ssh, ref SshConnectionState conn, ref Shell shell, string ip)
		{
			ssh = new Ssh();
			ssh.Timeout = m_timeout;
			ssh.Connect(ip, 22);
			// The private key is used where one was given, else the password.
			if (!string.IsNullOrEmpty(m_privateKey)) {
				ssh.LoginWithKey(m_name, m_privateKey);
			} else {
				ssh.Login(m_name, m_password);
			}
			conn = ssh.GetConnectionState();
			if (conn.Connected) {
				shell = ssh.StartShell();
			}
			return conn.Connected;
		}

		/// <summary>
		/// Return true if Ssh client and Scp clients are opened
		/// </summary>
		/// <returns>True when the Scp clients are ready</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		protected bool CheckScp()
		{
			int n;
			Ssh ssh = m_ssh;
			// A missing or disconnected session is reopened before any SCP client is checked.
			if (ssh == null || !ssh.Session.Connected) {
				if (!OpenCurrentTester()) {
					ErrMsg("Failed to reconnect before scp");
					return false;
				}
			}
			Scp[] scpLocal = m_scp;
			// Reuse the existing clients only when the first one is bound to the current session,
			// has the current timeout, and the array holds a full block of m_fileReadBlockSize
			// clients. Any other state rebuilds the whole array.
			if (scpLocal != null && scpLocal[0] != null && scpLocal[0].Session == m_ssh.Session && m_scp[0].Timeout == m_timeout
				&& m_fileReadBlockSize <= scpLocal.Length) {
				// Do nothing.
				return true;
			} else {
				// One Scp client per file slot. ReadFileGroup indexes m_scp by file number, so the
				// array must hold at least m_fileReadBlockSize entries.
				Scp[] scpArray = new Scp[m_fileReadBlockSize];
				for (n = 0; n < m_fileReadBlockSize; n++) {
					try {
						if (scpLocal != null && n >= 0 && n < scpLocal.Length) {
							Scp scp;
							scp = scpLocal[n];
							// A client bound to an older session cannot be reused after a
							// reconnect, so it is replaced by a new one bound to m_ssh.Session.
							// Clients on the current session are kept.
							if (scp != null && scp.Session == m_ssh.Session) {
								scpArray[n] = m_scp[n];
							} else {
								scpArray[n] = new Scp();
								scpArray[n].Bind(m_ssh.Session);
								// Every new client reports through the static OnTransferProgress.
								// Progress is therefore shared by all instances and all clients.
								scpArray[n].TransferProgress += OnTransferProgress;
							}
						} else {
							scpArray[n] = new Scp();
							scpArray[n].Bind(m_ssh.Session);
							scpArray[n].TransferProgress += OnTransferProgress;
						}
						scpArray[n].Timeout = m_timeout;
						scpArray[n].Encoding = Encoding.UTF8;
					} catch (Exception) {
						return false;
					}
				}
				m_scp = scpArray;
			}
			return true;
		}

		/// <summary>
		/// Percent is BytesTransferred * 100 / m_writeSize. For example, 512 bytes of a 2048-byte
		/// write reports 25. m_writeSize is 0 for reads, so reads report no progress.
		/// </summary>
		protected static void OnTransferProgress(object sender, ScpTransferProgressEventArgs args)
		{
			if (args != null) {
				// Finished sets m_writeSize to 0 before the check below, so the final event never
				// reports.
				if (args.Finished) {
					m_writeSize = 0;
				}
				if (m_writeSize > 0) {
					double bytesTransferred = (float)args.BytesTransferred;
					bytesTransferred *= 100.0;
					float val = (float)(bytesTransferred / (float)m_writeSize);
					int percent = (int)val;
					// A percent of 0 is not reported, so the callback first sees a value of 1 or
					// more.
					if (m_updateProgress != null && percent > 0) {
						m_updateProgress(percent);
					}
				}
			}
		}

		protected static void FileReadDone(IAsyncResult result)
		{
			// The static mutex serializes completion callbacks. m_done is set only when a stream
			// was attached.
			m_mutex.WaitOne();
			FileCopyInfo fileInfo = (FileCopyInfo)result.AsyncState;
			if (fileInfo != null) {
				MemoryStream stream = fileInfo.m_stream;
				if (stream != null) {
					fileInfo.m_data = stream.ToArray();
					fileInfo.m_stream.Close();
					fileInfo.m_done = true;
				}
			}
			m_mutex.ReleaseMutex();
		}

		protected void AddUploadKey(string folder, long key)
		{
			ImportKeyList list = null;
			List<ImportKeyList> lists = m_importKeys;
			// Keys are recorded only after m_importKeys has been created. When the list is null
			// the key is dropped. One list is kept per folder.
			if (lists != null) {
				foreach (var item in lists) {
					if (item.Folder() == folder) {
						list = item;
						break;
					}
				}
				if (list == null) {
					list = new ImportKeyList(folder);
					m_importKeys.Add(list);
				}
			}
			if (list != null) {
				list.Add(key);
			}
		}

		protected void SetTimeout(int msec)
		{
			if (m_ssh != null) {
				int m;
				if (msec == 0) {
					m = m_timeout;
				} else {
					m = msec;
				}
				m_ssh.Timeout = m;
				if (m_shell != null) {
					m_shell.Timeout = m;
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Closes the connection
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			Close();
		}

		/// <summary>
		/// Disposes connections and files if still open 
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
