/*
 * Keeps one static WebSocket session between the launcher and the game server. It picks the
 * endpoint, opens the socket and then sends either a login or an OAuth request. Text frames carry
 * JSON envelopes, and the type field of each routes it to handlers for lists, login, queue,
 * patches, reads, links or UI windows. Binary frames carry size-prefixed game records that are
 * decoded and raised as static events. A 15-second timer, created by the first Start, reconnects
 * once a server status has arrived, reports newly seen process modules, reports a debugger on the
 * game process and pings. All outgoing frames are encoded into one shared buffer under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using WebSocket4Net;

namespace ValleRex {
	class DrasarioWebSocket {

		#region Variable
		/// <summary>
		/// Current socket. Connect replaces it on every attempt and attaches the handlers to each
		/// new instance.
		/// </summary>
		private static WebSocket WS_Client;
		/// <summary>
		/// Held in a static field so the timer stays referenced. Start creates it only once.
		/// </summary>
		private static Timer WS_Timer;
		/// <summary>
		/// Set only when a "status" message carries data, and cleared by Start and Close. The timer
		/// therefore reconnects only after the server has answered a connect.
		/// </summary>
		private static bool ShouldReconnect = false;
		/// <summary>
		/// Connect creates this before opening the socket; a "status" message completes it with its
		/// data string, which Connect returns.
		/// </summary>
		private static TaskCompletionSource<string> WSOpen_TCS;
		/// <summary>
		/// Completed by an "oauth" reply with its data or null; Start waits up to ten seconds for
		/// it.
		/// </summary>
		private static TaskCompletionSource<string> OAuth_TCS;
		/// <summary>
		/// Its token is passed to the Wait calls on the background connect, disconnect and OAuth
		/// tasks.
		/// </summary>
		private static readonly CancellationTokenSource WS_CancellationTokenSource = new CancellationTokenSource();
		private static readonly CancellationToken WS_CancellationToken = WS_CancellationTokenSource.Token;
		/// <summary>
		/// A new GUID for each process run, used as the path of every endpoint URI.
		/// </summary>
		private static readonly string WS_ClientId = Guid.NewGuid().ToString();
		/// <summary>
		/// Combining the base URI with a relative string gives the host and port followed by "/"
		/// and the GUID.
		/// </summary>
		private static readonly Uri WS_Url_Prod = new Uri(new Uri("wss://game.realm-portal.example:60003"), WS_ClientId);
		private static readonly Uri WS_Url_Ptr = new Uri(new Uri("wss://ptr.realm-portal.example:60003"), WS_ClientId);
		private static Uri WS_Url;

		/// <summary>
		/// JSON envelope in both directions: t is the message type that the receive handler
		/// switches on, d is the payload string, a is filled from the launch account and p is set
		/// only for login.
		/// </summary>
		private class Message {
			public string p;
			public string a = GameDll.Arguments.Account;
			public string t;
			public string d;
			public Message(string type, string data) {
				t = type;
				d = data;
			}
			/// <summary>
			/// Lets JavaScriptSerializer create instances when it deserializes incoming text
			/// frames.
			/// </summary>
			public Message() {
			}
		}

		/// <summary>
		/// One member decoded from a type 22 record.
		/// </summary>
		public class GroupMember {
			public string Name;
			public string Cls;
			public byte Level;
		}

		/// <summary>
		/// Status of one member decoded from a type 112 record. Each bool is one bit of a single
		/// flags byte.
		/// </summary>
		public class GroupWindow {
			public byte Index;
			public byte HealthPercent;
			public byte ManaPercent;
			public byte EndurancePercent;
			public bool SameRegion;
			public bool IsDead;
			public bool IsMezzed;
			public bool IsDiseased;
			public bool IsDoT;
			public bool IsLinkdead;
			public bool IsNearsighted;
			public bool IsStunned;
		}

		/// <summary>
		/// Compared with the first body byte of a type 203 record.
		/// </summary>
		[Flags]
		public enum LauncherPacket : byte {
			FloatingMessage = 0x01
		}

		public delegate void DataReceived_GroupMembers_EventHandler(List<GroupMember> members);
		public delegate void DataReceived_GroupWindow_EventHandler(List<GroupWindow> window);
		/// <summary>
		/// At the call site the arguments are (msgflags, damage-type byte, damage, critical, last
		/// byte). So "type" receives the message flags and "flag" receives the damage type.
		/// </summary>
		public delegate void DataReceived_LauncherMessage_EventHandler(byte type, byte flag, ushort damage, ushort critical, byte dmg_type);
		public delegate void DataReceived_LauncherText_EventHandler(byte type, string text);

		public static event DataReceived_GroupMembers_EventHandler DataReceived_GroupMembers;
		public static event DataReceived_GroupWindow_EventHandler DataReceived_GroupWindow;
		public static event DataReceived_LauncherMessage_EventHandler DataReceived_FloatingMessage;
		public static event DataReceived_LauncherText_EventHandler DataReceived_FloatingText;

		/// <summary>
		/// Each of these lists is replaced as a whole by a "lists" message, built from one
		/// comma-separated value.
		/// </summary>
		public static List<string> PROC_MODULE_CHECK = new List<string>();
		public static List<string> BLACK_LIST_PROC = new List<string>();
		public static List<string> BLACK_LIST_WORD = new List<string>();
		public static List<string> WHITE_LIST_PROC = new List<string>();
		/// <summary>
		/// Becomes true after the first "lists" message with data; module reports wait for it.
		/// </summary>
		private static bool Procs_Loaded = false;
		/// <summary>
		/// Every process and module string reported so far, across ticks. It only grows, so a
		/// module is sent once per process key.
		/// </summary>
		private static readonly Dictionary<string, List<string>> LastModules = new Dictionary<string, List<string>>();
		/// <summary>
		/// Rebuilt on each module check and holds only the entries not seen before.
		/// </summary>
		private static readonly Dictionary<string, List<string>> DiffModules = new Dictionary<string, List<string>>();

		/// <summary>
		/// Shared by all senders. A payload whose UTF-8 form is larger than 65536 bytes makes
		/// GetBytes throw, and the caller logs it.
		/// </summary>
		private static readonly byte[] Buffer = new byte[65536];
		/// <summary>
		/// Held across both encoding and Send, so the timer thread and the message handler cannot
		/// overwrite each other's bytes.
		/// </summary>
		private static readonly object BufferLock = new object();

		public static readonly JavaScriptSerializer JsonSerializer = new JavaScriptSerializer();

		/// <summary>
		/// MinValue in these three fields makes the first check of each kind run at once.
		/// </summary>
		private static DateTime LastModulesCheck = DateTime.MinValue;
		private static DateTime LastReconnectAttempt = DateTime.MinValue;
		private static DateTime LastPing = DateTime.MinValue;
		/// <summary>
		/// Set by a "token" message. While present, Connect pings right after opening, and the
		/// token leads every ping payload.
		/// </summary>
		private static string ReconnectToken = null;
		/// <summary>
		/// Tick count of the Unix epoch, used by Timestamp.
		/// </summary>
		private static readonly long TimestampStart = (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks;

		/// <summary>
		/// ISO-8859-1 maps each byte to exactly one char, so string lengths in binary records equal
		/// byte counts.
		/// </summary>
		public static readonly System.Text.Encoding DefaultEncoding = System.Text.Encoding.GetEncoding("ISO-8859-1");

		public static string OAuthURL = "";

		#endregion

		private static bool IsConnected => WS_Client != null && WS_Client.State == WebSocketState.Open;
		/// <summary>
		/// Milliseconds since the Unix epoch as a decimal string. For example, 1.5 s after the
		/// epoch is 15,000,000 ticks, and dividing by 10,000 gives "1500".
		/// </summary>
		private static string Timestamp {
			get {
				DateTime Time = DateTime.UtcNow;
				Time = Time.ToUniversalTime();
				return ((Time.Ticks - TimestampStart) / TimeSpan.TicksPerMillisecond).ToString();
			}
		}

		/// <summary>
		/// Returns "open" when connected and the request is sent. Otherwise it returns "timeout"
		/// when no status arrives, whatever other status text the server sent, or "closed" when
		/// OAuth yields no URL.
		/// </summary>
		public static string Start(bool oauth = false) {
			// PTR overrides production, and a debug-mode login overrides both. A loopback host
			// uses plain ws on port 59997; any other debug host uses wss on port 60003.
			WS_Url = WS_Url_Prod;
			if (MainWindow.IsPTR) {
				WS_Url = WS_Url_Ptr;
			}
			if(MainWindow.IsDebugModeLogin) {
				if(GameDll.Arguments.Host == "127.0.0.1") {
					WS_Url = new Uri(new Uri("ws://" + GameDll.Arguments.Host + ":59997"), WS_ClientId);
				} else {
					WS_Url = new Uri(new Uri("wss://" + GameDll.Arguments.Host + ":60003"), WS_ClientId);
				}
			}

			if (WS_Timer == null) {
				// First fires 15 s after creation, then every 15 s.
				WS_Timer = new Timer(TimerCallback, null, 15000, 15000);
				GC.KeepAlive(WS_Timer);
			}

			string success = "timeout";

			try {
				// Cleared so the timer cannot reconnect during this attempt; a "status" reply sets
				// it again.
				ShouldReconnect = false;
				success = Connect();

				// Login or OAuth proceeds only when the server's status data is exactly "open".
				if (IsConnected && success == "open") {
					Logger.Debug("WS Connected");
					if (!oauth) {
						SendLogin();
					} else {
						Task.Run(() => {
							// The completion source exists before the request goes out, so the
							// reply cannot arrive with nothing to complete. OAuthURL is nulled
							// first, so a timeout or a null reply yields "closed".
							OAuth_TCS = new TaskCompletionSource<string>();
							SendOAuth();
							OAuthURL = null;
							if(OAuth_TCS.Task.Wait(10 * 1000)) {
								OAuthURL = OAuth_TCS.Task.Result;
							}
							if (OAuthURL != null) {
								success = "open";
							} else {
								success = "closed";
							}
						}).Wait(10 * 1000, WS_CancellationToken);
					}
				}
			} catch (Exception ex) {
				Logger.Debug($"WS Connect Error: {ex}");
			}

			return success;
		}

		/// <summary>
		/// Closes any socket that is not already closed, waiting up to 5 s. It then builds a new
		/// socket and waits up to 10 s for a "status" message. The result is that message's data,
		/// or "timeout" if none arrives.
		/// </summary>
		private static string Connect() {
			string success = "timeout";

			try {
				if (WS_Client != null) {
					if (WS_Client.State != WebSocketState.Closed) {
						Task.Run(() => {
							Logger.Debug("WS Disconnecting");
							WS_Client.Close();
						}).Wait(5000, WS_CancellationToken);
					}
				}
			} catch (Exception ex) {
				Logger.Error("WS Disconnect Error", ex, true);
			}

			string url = WS_Url.ToString();
			WS_Client = new WebSocket(url);
			// TLS 1.1 and 1.2 are added to the enabled protocols only for secure URLs.
			if (!url.StartsWith("ws://")) {
				WS_Client.Security.EnabledSslProtocols |= SslProtocols.Tls11 | SslProtocols.Tls12;
			}
			WS_Client.MessageReceived += WS_Client_MessageReceived;
			WS_Client.DataReceived += WS_Client_DataReceived;
			WS_Client.Closed += WS_Client_Closed;
			WS_Client.Opened += WS_Client_Opened;
			WS_Client.Error += WS_Client_Error;

			Task.Run(() => {
				Logger.Debug("WS Connecting to " + WS_Url.ToString());
				// Created before Open, so a status that arrives immediately completes this
				// attempt's source and not an earlier one.
				WSOpen_TCS = new TaskCompletionSource<string>();
				WS_Client.Open();
				if(WSOpen_TCS.Task.Wait(10000)) {
					success = WSOpen_TCS.Task.Result;
				}
			}).Wait(10 * 1000, WS_CancellationToken);

			// On a reconnect with a token from the earlier session, a ping goes out at once with
			// that token.
			if(IsConnected && !String.IsNullOrEmpty(ReconnectToken)) {
				SendPing();
			}

			return success;
		}
		
		private static void WS_Client_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e) {
			Logger.Error("WebSocket Error", e?.Exception, false);
		}
		
		private static void WS_Client_Opened(object sender, EventArgs e) {
			try {
				Logger.Debug("WebSocket Opened");
			} catch (Exception ex) {
				Logger.Error("WebSocket Open Error", ex, true);
			}
		}

		/// <summary>
		/// The login payload is comma-separated: fingerprint, launcher version, executable hash,
		/// primary screen width and height, and game DLL version. A failed hash or version lookup
		/// falls back to "" or 0, so the login is still sent.
		/// </summary>
		private static void SendLogin() {
			try {
				string hash = "";
				try {
					hash = Manifest.GetFileHash(System.IO.Path.Combine(Program.BasePath, "ValleRex.exe"));
				} catch (Exception ex) {
					Logger.Error("WebSocket Hash Error", ex, false);
				}
				int version = 0;
				try {
					version = Patcher.ParseVersion();
				} catch (Exception ex) {
					Logger.Error("WebSocket get game.dll version error", ex, false);
				}
				Message realdata = new Message("login", WinAPI.GetFingerprint() + "," + Program.Version.ToString() + "," + hash + "," + SystemParameters.PrimaryScreenWidth + "," + SystemParameters.PrimaryScreenHeight + "," + version.ToString()) { 
					p = GameDll.Arguments.Pass
				};
				// Uses a new serializer instead of the shared JsonSerializer field.
				string jsonData = new JavaScriptSerializer().Serialize(realdata);

				lock(BufferLock) {
					int cnt = System.Text.Encoding.UTF8.GetBytes(jsonData, 0, jsonData.Length, Buffer, 0);
					WS_Client.Send(Buffer, 0, cnt);
				}
			} catch (Exception ex) {
				Logger.Error("WebSocket Login Error", ex, true);
			}
		}

		private static void SendOAuth() {
			try {
				Message realdata = new Message("oauth", "");
				string jsonData = new JavaScriptSerializer().Serialize(realdata);

				lock (BufferLock) {
					int cnt = System.Text.Encoding.UTF8.GetBytes(jsonData, 0, jsonData.Length, Buffer, 0);
					WS_Client.Send(Buffer, 0, cnt);
				}
			} catch (Exception ex) {
				Logger.Error("WebSocket Login Error", ex, true);
			}
		}

		private static void WS_Client_Closed(object sender, EventArgs e) {
			try {
				Logger.Debug("WebSocket Closed");
			} catch (Exception ex) {
				Logger.Error("WebSocket Closed Error", ex, false);
			}
		}

		/// <summary>
		/// A frame holds consecutive records, each with a 2-byte big-endian size, a type byte and a
		/// body. The loop runs while more than 3 bytes remain from the cursor. Types 22 and 203
		/// advance the cursor field by field, and only type 112 uses size. For any other type the
		/// cursor moves only past the 3 header bytes.
		/// </summary>
		private static void WS_Client_DataReceived(object sender, WebSocket4Net.DataReceivedEventArgs e) {
			try {
				if(Program.IsDebug) {
					Logger.Debug($"OnData: {e.Data.Length}");
				}
				int i = 0;
				while (i < e.Data.Length - 3) {
					// size
					int start = i;
					// Big-endian example: the bytes 0x01 0x2C give a size of 300.
					int size = (e.Data[i] << 8) + e.Data[i+1];
					i += 2;

					// type
					int type = e.Data[i];
					i++;

					// data
					switch (type) {
						// Only sub-state 6 carries a list. It holds a count, then for each member
						// a length-prefixed name, a length-prefixed class, 2 skipped bytes and a
						// level byte.
						case 22: // Update Group Mates (walk range status)
							byte group_state = e.Data[i];
							i++;
							if (group_state == 6) {
								int count = e.Data[i];
								i++;
								List<GroupMember> members = new List<GroupMember>();
								for (int j = 0; j < count; j++) {
									int len_name = e.Data[i];
									i++;
									string name = DefaultEncoding.GetString(e.Data, i, len_name);
									i += len_name;
									int len_class = e.Data[i];
									i++;
									string cls = DefaultEncoding.GetString(e.Data, i, len_class);
									i += len_class;
									i += 2; // Index
									byte lvl = e.Data[i];
									i++;
									members.Add(new GroupMember { Name = name, Cls = cls, Level = lvl });
									if (Program.IsDebug) {
										Logger.Debug($"GroupWindow Member: {name} {cls} {lvl}");
									}
								}
								DataReceived_GroupMembers?.Invoke(members);
							}
							break;
						case 112: // Update Group Window
							List<GroupWindow> window = new List<GroupWindow>();
							// Entries are read until the cursor reaches the record's start plus its
							// size minus 4. Every entry must be consumed in full, including effects
							// and the same-region tail, or later fields shift.
							while (i < start + size - 4) {
								// Indexes arrive offset by 32, so the byte 33 becomes member 1.
								byte index = (byte)(e.Data[i] - 32);
								i++;

								byte health = e.Data[i];
								i++;

								byte mana = e.Data[i];
								i++;

								byte endurance = e.Data[i];
								i++;

								byte flags = e.Data[i];
								// A clear bit 32 means the member is in the same region. Bits 1,
								// 2, 4, 8, 16, 64 and 128 map to the status flags set below.
								bool sameRegion = (flags & 32) == 0;
								i++;

								byte level = e.Data[i];
								i++;

								// Each effect takes 3 bytes: one skipped byte, then a 2-byte
								// big-endian icon id.
								byte count = e.Data[i];
								i++;

								List<int> effects = new List<int>();
								for (int j = 0; j < count; j++) {
									i++;

									int effectIcon = (e.Data[i] << 8) + e.Data[i + 1];
									i += 2;

									effects.Add(effectIcon);
								}

								// The 7 tail bytes appear only for same-region members. Skipping
								// them keeps the next entry aligned.
								if (sameRegion) {
									i += 7; // Unknown
								}

								window.Add(new GroupWindow {
									Index = index,
									HealthPercent = health,
									ManaPercent = mana,
									EndurancePercent = endurance,
									SameRegion = sameRegion,
									IsDead = (flags & 0b_00_00_00_01) != 0,
									IsMezzed = (flags & 0b_00_00_00_10) != 0,
									IsDiseased = (flags & 0b_00_00_01_00) != 0,
									IsDoT = (flags & 0b_00_00_10_00) != 0,
									IsLinkdead = (flags & 0b_00_01_00_00) != 0,
									IsNearsighted = (flags & 0b_01_00_00_00) != 0,
									IsStunned = (flags & 0b_10_00_00_00) != 0,
								});

								if (Program.IsDebug) {
									Logger.Debug($"GroupMemberUpdate {index} " + String.Join(",", effects));
								}
							}
							// The event is raised even when the record holds no entries. For
							// example, a record at offset 10 with size 30 reads entries while the
							// cursor is below 36.
							DataReceived_GroupWindow?.Invoke(window);
							break;
						case 203: // LauncherData
							// Reads and consumes the subtype byte. Any other subtype stops after
							// that byte.
							if(e.Data[i++] == (byte)LauncherPacket.FloatingMessage) {
								byte msgflags = e.Data[i++];
								// Flags value 50 marks floating text: a type byte, a 2-byte
								// big-endian length and the text. Any other value is a damage
								// record: a damage-type byte, big-endian damage and critical
								// values, and one trailing byte.
								if(msgflags != 50) {
									var dmg_type = e.Data[i++];
									ushort damage = (ushort)((e.Data[i] << 8) + e.Data[i + 1]);
									i += 2;
									ushort critical = (ushort)((e.Data[i] << 8) + e.Data[i + 1]);
									i += 2;
									byte num_check = e.Data[i++];
									DataReceived_FloatingMessage?.Invoke(msgflags, dmg_type, damage, critical, num_check);
									if (Program.IsDebug) {
										Logger.Debug($"FloatingMessage {msgflags} {dmg_type} {damage} {critical}");
									}
								} else {
									var tType = e.Data[i++];
									var tLen = (ushort)((e.Data[i] << 8) + e.Data[i + 1]);
									i += 2;
									var tText = DefaultEncoding.GetString(e.Data, i, tLen);
									i += tLen;
									DataReceived_FloatingText?.Invoke(tType, tText);
									if (Program.IsDebug) {
										Logger.Debug($"FloatingText {tType} {tText}");
									}
								}
							}
							break;
					}
				}
			} catch (Exception ex) {
				// An exception, such as indexing past the end of a truncated record, drops the
				// rest of the frame.
				Logger.Error("WebSocket OnData Error", ex, true);
			}
		}

		/// <summary>
		/// Deserializes the envelope and switches on t. Unknown types are only logged. Each case
		/// checks d for null, except "oauth2", which passes d straight to Scheme.Parse.
		/// </summary>
		private static void WS_Client_MessageReceived(object sender, MessageReceivedEventArgs e) {
			try {
				Message realMsg = JsonSerializer.Deserialize<Message>(e.Message);
				switch (realMsg.t) {
					case "status":
						Logger.Debug($"WS Received Status : {e.Message}");
						if (realMsg.d != null) {
							// Completes the pending connect wait with d, which becomes Connect's
							// and Start's result.
							ShouldReconnect = true;
							WSOpen_TCS?.TrySetResult(realMsg.d);
						}
						break;
					case "lists":
						Logger.Debug("WS Received Lists");
						if (realMsg.d != null) {
							// Entries are separated by ';' and each has the form name=comma-list.
							// Entries without '=' are skipped and unknown names are ignored. For
							// example, "black_list_proc=a.exe,b.exe;x" gives BLACK_LIST_PROC two
							// items.
							string[] lst = realMsg.d.Split(';');
							foreach (string x in lst) {
								string[] set = x.Split('=');
								if (set.Length < 2) {
									continue;
								}
								switch (set[0]) {
									case "proc_module_check":
										PROC_MODULE_CHECK = set[1].Split(',').ToList();
										break;
									case "black_list_proc":
										BLACK_LIST_PROC = set[1].Split(',').ToList();
										break;
									case "black_list_word":
										BLACK_LIST_WORD = set[1].Split(',').ToList();
										break;
									case "white_list_proc":
										WHITE_LIST_PROC = set[1].Split(',').ToList();
										break;
								}
							}
							Procs_Loaded = true;
						}
						break;
					case "login":
						Logger.Debug($"WS Received : {e.Message}");
						// "a|b" is split into the two arguments passed to MainWindow.Login.
						if (realMsg.d != null && realMsg.d.Contains('|')) {
							string[] parts = realMsg.d.Split('|');
							if (parts.Length >= 2) {
								MainWindow.Instance.Login(parts[0], parts[1]);
							}
						}
						break;
					case "token":
						Logger.Debug("WS Received Token");
						if (realMsg.d != null) {
							ReconnectToken = realMsg.d;
						}
						break;
					case "queue":
						Logger.Debug($"WS Received : {e.Message}");
						if (realMsg.d != null) {
							// "ready" logs in with fixed values; "x/y" passes x and y to
							// UpdateQueue.
							if (realMsg.d == "ready") {
								MainWindow.Instance.Login("1", "valid");
							} else if (realMsg.d.Contains('/')) {
								string[] parts = realMsg.d.Split('/');
								if (parts.Length >= 2) {
									MainWindow.Instance.UpdateQueue(parts[0], parts[1]);
								}
							}
						}
						break;
					case "oauth": // Login Via OAuth
						Logger.Debug($"WS Received : {e.Message}");
						if (realMsg.d != null) {
							// A null reply completes the source with null, which Start turns into
							// "closed".
							OAuth_TCS.TrySetResult(realMsg.d);
						} else {
							OAuth_TCS.TrySetResult(null);
						}
						break;
					case "oauth2":
						Logger.Debug($"WS Received : {e.Message}");
						if (!Scheme.Parse(realMsg.d)) {
							break;
						}
						// Patching runs in the background, and only when Scheme.Parse accepts the
						// payload and the launch arguments are ready.
						if (GameDll.Arguments.Ready) {
							Task.Run(() => {
								MainWindow.Instance.PatchGame();
							});
						}
						break;
					case "patches": // Patch Update on Account Group Change
						Logger.Debug("WS Received Patches");
						if (realMsg.d != null) {
							// Entries are '|'-separated. Each parsed patch replaces or adds the
							// entry of that name under PatchLock, and entries that Parse rejects
							// are skipped.
							string[] patchData = realMsg.d.Split('|');
							lock (GameDll.PatchLock) {
								foreach (string pdata in patchData) {
									var newpatch = Patcher.Parse(pdata);
									if (newpatch != null) {
										// Store Server Hash
										if (Patcher.Patches.ContainsKey(newpatch.Name)) {
											Patcher.Patches[newpatch.Name] = newpatch;
										} else {
											Patcher.Patches.Add(newpatch.Name, newpatch);
										}
										if(Program.IsDebug) {
											Logger.Info($"Patcher Parse Patch from Server [{newpatch.Name}]");
										}
									}
								}
							}
						}
						break;
					case "patch": // Single Patch Update on Account Group Change
						Logger.Debug("WS Received Patch");
						if (realMsg.d != null) {
							var patch = Patcher.Parse(realMsg.d);
							if (patch != null) {
								bool success = false;
								lock (GameDll.PatchLock) {
									// Store Server Hash
									if (Patcher.Patches.ContainsKey(patch.Name)) {
										Patcher.Patches[patch.Name] = patch;
									} else {
										Patcher.Patches.Add(patch.Name, patch);
									}
								}
								// The patch is applied after the lock is released, and the result
								// is reported as "name|success" or "name|error".
								success = GameDll.PatchLive(patch);
								Send("patch_result", patch.Name + "|" + (success ? "success" : "error"));
							}
						}
						break;
					case "reads": // Read Update on Account Group Change
						Logger.Debug("WS Received Reads");
						if (realMsg.d != null) {
							// Same '|'-separated replace-or-add handling as "patches", applied to
							// the read table.
							string[] readData = realMsg.d.Split('|');
							lock (GameDll.PatchLock) {
								foreach (string rdata in readData) {
									var newread = Patcher.ParseRead(rdata);
									if (newread != null) {
										// Store Server Hash
										if (Patcher.Reads.ContainsKey(newread.Name)) {
											Patcher.Reads[newread.Name] = newread;
										} else {
											Patcher.Reads.Add(newread.Name, newread);
										}
									}
								}
							}
						}
						break;
					case "read": // Single Read Update on Account Group Change
						Logger.Debug("WS Received Read");
						if (realMsg.d != null) {
							var read = Patcher.ParseRead(realMsg.d);
							if (read != null) {
								bool success = false;
								lock (GameDll.PatchLock) {
									// Store Server Hash
									if (Patcher.Reads.ContainsKey(read.Name)) {
										Patcher.Reads[read.Name] = read;
									} else {
										Patcher.Reads.Add(read.Name, read);
									}
								}
								byte[] data;
								success = GameDll.ReadLive(read, out data);
								// A successful read is returned as Base64 after the name; a failed
								// one as "name|error".
								Send("read_result", read.Name + "|" + (success ? Convert.ToBase64String(data) : "error"));
							}
						}
						break;
					case "browse":
						Logger.Debug($"WS Received Browse: {e.Message}");
						if (realMsg.d != null) {
							// A string that is not an absolute URI throws here and is logged by
							// the outer handler. Only an exact host match is opened, in the
							// background, and any error from opening is ignored.
							Uri uri = new Uri(realMsg.d);
							if (uri.Host != "realm-portal.example") {
								return;
							}
							Task.Run(() => {
								try {
									Process.Start(uri.ToString());
								} catch (Exception) {
								}
							});
						}
						break;
					case "ui":
						Logger.Debug($"WS Received UI: {e.Message}");
						if (realMsg.d != null) {
							// The format is "window|action|extra". Window names that are not
							// recognised do nothing. For "fightwindow", extra is a fight id whose
							// stats JSON is downloaded on this thread before the window call.
							string[] parts = realMsg.d.Split('|');
							Type uiwnd = null;
							switch (parts[0]) {
								case "floatingmessages":
									uiwnd = typeof(UIFloatingMessages);
									break;
								case "cooldownbar":
									if (parts.Length >= 3) {
										UICooldownBar.ParseIcons(parts[2]);
									}
									uiwnd = typeof(UICooldownBar);
									break;
								case "fightwindow":
									if (parts.Length >= 3) {
										string json = "";
										using (DrasarioWebClient wc = new DrasarioWebClient()) {
											json  = wc.DownloadString("https://realm-portal.example/fghts/fight_launcher.php?id=" + parts[2]);
										}
										UIFightWindow.Fight = JsonSerializer.Deserialize<UIFightWindow.FightStatsGlobal>(json);
										UIFightWindow.Fight.ID = parts[2];
									}
									uiwnd = typeof(UIFightWindow);
									break;
								case "groupwindow":
									uiwnd = typeof(UIGroupWindow);
									break;
							}
							if (uiwnd != null) {
								MainWindow.Instance.Dispatcher.Invoke((System.Windows.Threading.DispatcherOperationCallback)delegate {
									// Actions "0" and "1" set Active, "2" and "3" set Draggable,
									// and "4" calls Reset. Each is the generic UIWindowBase
									// method, closed over the chosen window type through
									// reflection and run on the UI thread.
									switch (parts[1]) {
										case "0":
											typeof(UIWindowBase).GetMethod("Active").MakeGenericMethod(uiwnd).Invoke(null, new object[] { false });
											break;
										case "1":
											typeof(UIWindowBase).GetMethod("Active").MakeGenericMethod(uiwnd).Invoke(null, new object[] { true });
											break;
										case "2":
											typeof(UIWindowBase).GetMethod("Draggable").MakeGenericMethod(uiwnd).Invoke(null, new object[] { false });
											break;
										case "3":
											typeof(UIWindowBase).GetMethod("Draggable").MakeGenericMethod(uiwnd).Invoke(null, new object[] { true });
											break;
										case "4":
											typeof(UIWindowBase).GetMethod("Reset").MakeGenericMethod(uiwnd).Invoke(null, new object[] { });
											break;
									}
									return null;
								}, null);
							}
						}
						break;
					default:
						Logger.Debug($"WS Received : {e.Message}");
						break;
				}
			} catch (Exception ex) {
				Logger.Error("WebSocket OnReceive Error", ex, true);
			}
		}

		/// <summary>
		/// Clearing ShouldReconnect first keeps the timer from reopening the session.
		/// </summary>
		public static void Close() {
			try {
				ShouldReconnect = false;
				if (IsConnected) {
					WS_Client.Close();
				}
			} catch (Exception ex) {
				Logger.Error("WebSocket Close Error", ex, false);
			}
		}

		/// <summary>
		/// Returns false when not connected or when encoding or sending throws. True means the
		/// frame was handed to the socket.
		/// </summary>
		public static bool Send(string type, string message) {
			try {
				if (IsConnected) {
					Message realdata = new Message(type, message);
					string jsonData = JsonSerializer.Serialize(realdata);

					lock (BufferLock) {
						int size = System.Text.Encoding.UTF8.GetBytes(jsonData, 0, jsonData.Length, Buffer, 0);
						WS_Client.Send(Buffer, 0, size);
					}

					return true;
				}
			} catch (Exception ex) {
				Logger.Error("WebSocket Send Error", ex, false);
			}

			return false;
		}

		/// <summary>
		/// The payload is the token and the timestamp, followed, while the game runs, by
		/// ",name|Base64" or ",name|error" for each read. For example, token "abc" with one failed
		/// read "hp" sends "abc,1500,hp|error".
		/// </summary>
		private static void SendPing() {
			try {
				string readData = "";
				if (GameDll.IsRunning()) {
					lock (GameDll.PatchLock) {
						foreach (KeyValuePair<string, Patcher.Read> read in Patcher.Reads) {
							byte[] data;
							bool success = GameDll.ReadLive(read.Value, out data);
							readData += "," + read.Key + "|" + (success ? Convert.ToBase64String(data) : "error");
						}
					}
				}
				Send("ping", ReconnectToken + "," + Timestamp + readData);
			} catch (Exception ex) {
				Logger.Error("WS TPing Error", ex, true);
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread every 15 s, and any exception is logged so the timer keeps
		/// firing.
		/// </summary>
		public static void TimerCallback(Object state) {
			try {
				DateTime Time = DateTime.UtcNow;

				// Reconnect attempts are at least 30 s apart and happen only after a
				// status-acknowledged session.
				if (!IsConnected && ShouldReconnect && LastReconnectAttempt.AddSeconds(30) < Time) {
					LastReconnectAttempt = Time;
					Connect();
				}

				if (IsConnected) {
					// Module checks run at most once per 60 s, after lists have loaded and while
					// the game runs.
					if (Procs_Loaded && GameDll.Running && LastModulesCheck.AddSeconds(60) < Time) {
						LastModulesCheck = Time;
						List<KeyValuePair<WinAPI.Proc, List<WinAPI.Module>>> procs_modules = WinAPI.GetProcsAndModules(false);

						DiffModules.Clear();
						foreach (KeyValuePair<WinAPI.Proc, List<WinAPI.Module>> d in procs_modules) {
							string procstr = d.Key.ToString();
							// A newly seen process gets a DiffModules entry even without new
							// modules, so its name is still reported.
							if (!LastModules.ContainsKey(procstr)) {
								if (!DiffModules.ContainsKey(procstr)) {
									DiffModules.Add(procstr, new List<string>());
								}
								LastModules.Add(procstr, new List<string>());
							}
							foreach (WinAPI.Module m in d.Value) {
								string modstr = m.ToString();
								if (!LastModules[procstr].Contains(modstr)) {
									if (!DiffModules.ContainsKey(procstr)) {
										DiffModules.Add(procstr, new List<string>());
									}
									if (!DiffModules[procstr].Contains(modstr)) {
										DiffModules[procstr].Add(modstr);
									}
									LastModules[procstr].Add(modstr);
								}
							}
						}

						string modmsg = "";
						// The message looks like "p1=m1;m2;p2=m3". '=' and ';' are stripped from
						// names because they act as separators, and each name's bytes in the
						// system default encoding are re-read as UTF-8.
						foreach (KeyValuePair<string, List<string>> d in DiffModules) {
							byte[] bytes = System.Text.Encoding.Default.GetBytes(d.Key.Replace("=", "").Replace(";", ""));
							string utf8 = System.Text.Encoding.UTF8.GetString(bytes);
							modmsg += (modmsg.Length > 0 ? ";" : "") + utf8 + "=";
							foreach (string m in d.Value) {
								bytes = System.Text.Encoding.Default.GetBytes(m.Replace("=", "").Replace(";", ""));
								utf8 = System.Text.Encoding.UTF8.GetString(bytes);
								modmsg += utf8 + ";";
							}
							if (modmsg.EndsWith(";")) {
								modmsg = modmsg.Substring(0, modmsg.Length - 1);
							}
						}

						if (!String.IsNullOrEmpty(modmsg)) {
							Send("modules", modmsg);
						}
					}

					// Debugger attaching detector
					try {
						bool IsProcessAttachedUnmanaged = false;
						if (GameDll.IsRunning()) {
							// Only the flag written by CheckRemoteDebuggerPresent for the game
							// process decides the send. Debugger.IsAttached only lets the inner
							// test run.
							if (WinAPI.CheckRemoteDebuggerPresent(GameDll.Proc.Handle, ref IsProcessAttachedUnmanaged) || Debugger.IsAttached) {
								if (IsProcessAttachedUnmanaged) {
									Send("attached", "1");
								}
							}
						}
					} catch (Exception ex) {
						Logger.Error("WS Check Attached", ex, true);
					}

					// The first connected tick pings at once. With 15 s ticks, the 55 s gap means
					// later pings land about every 60 s.
					if (LastPing.AddSeconds(55) < Time) {
						LastPing = Time;
						Logger.Debug($"WS Timer Tick : Ping");
						SendPing();
					}

					if (Program.IsDebug) {
						Logger.Debug($"WS Timer Tick");
					}
				}
			} catch (Exception ex) {
				Logger.Error("WebSocket Timer Error", ex, true);
			}
		}
	}
}
