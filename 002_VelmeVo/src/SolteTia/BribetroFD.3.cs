/*
 * Runs the UDP and DNS relay loops of BribetroFD. LspUdpExchangeWorker reads datagrams from a
 * listening socket, records them as traffic, wraps each payload in a hand-built IPv4/UDP header
 * and passes it on through SendSendPacketBuffer. LspDnsExchangeLocalWorker takes DNS queries on
 * LocalDnsPort, stores each client under its transaction ID in LspDnsExchangeList and forwards the
 * query through SocketLspDnsExchangeRemote. LspDnsExchangeRemoteWorker reads replies on that
 * socket and checks them with IsFromSelectedDnsServer. It fills DomainAndIpList and the block rule
 * lists from A and CNAME answers, then returns the reply to the stored client. Both DNS workers
 * rebuild their socket one second after any exception.
 */
using System;
using System.Text;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NaTools.Tools.DataType;

namespace SolteTia
{
	public partial class BribetroFD
	{
		/// <summary>
		/// UDP  交换
		/// </summary>
		/// <param name="SocketListener">监听器</param>
		/// <param name="LspSocketExchangeBuffer">套接字交换</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void LspUdpExchangeWorker(Socket SocketListener, LspSocketExchange LspSocketExchangeBuffer)
		{
			// Any exception ends the loop, including the one ReceiveFrom throws when the listener
			// is closed elsewhere. The finally block then closes the listener, so this worker owns
			// it.
			try
			{
				// 65 KB leaves room for any UDP payload after the 28-byte header area. The first
				// 28 bytes are rewritten for every datagram.
				byte[] Buffer = new byte[1024 * 65];
				// IsStarted is checked only between datagrams, because ReceiveFrom blocks until
				// data arrives or the socket fails.
				while (this.IsStarted)
				{
					EndPoint RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
					// The payload lands at offset 28, so a 20-byte IPv4 header and an 8-byte UDP
					// header can be written in front of it without copying. The sender of this
					// datagram is the local endpoint; the remote side comes from
					// LspSocketExchangeBuffer.
					int DataLength = SocketListener.ReceiveFrom(Buffer, 28, Buffer.Length - 28, SocketFlags.None, ref RemoteEndPoint);
					byte[] LocalIpBytes = ((RemoteEndPoint as IPEndPoint).Address).GetAddressBytes();
					Array.Reverse(LocalIpBytes);
					uint LocalIp = BitConverter.ToUInt32(LocalIpBytes, 0);
					String LocalIpString = LocalIpBytes[3].ToString() + ".".ToString() + LocalIpBytes[2].ToString() + ".".ToString() + LocalIpBytes[1].ToString() + ".".ToString() + LocalIpBytes[0].ToString();
					int LocalPort = (RemoteEndPoint as IPEndPoint).Port;
					// Known protocol numbers get a name; any other number is shown as its decimal
					// text.
					String Protocol = LspSocketExchangeBuffer.Protocol == (int)ProtocolType.Icmp ? "ICMP" : LspSocketExchangeBuffer.Protocol == (int)ProtocolType.Tcp ? "TCP" : LspSocketExchangeBuffer.Protocol == (int)ProtocolType.Udp ? "UDP" : LspSocketExchangeBuffer.Protocol.ToString();
					String DomainSearch = "域名 ";
					String DomainText = "";
					DomainAndIp DomainAndIp = null;
					if (true)
					{
						lock (this.DomainAndIpListLock)
						{
							// Find returns the first cached entry for the IP, so when several
							// domains resolved to it, the earliest added domain is shown.
							DomainAndIp = this.DomainAndIpList.Find((DomainAndIpItem) =>
							{
								return DomainAndIpItem.Ip == LspSocketExchangeBuffer.RemoteIpString;
							});
						}
						if (DomainAndIp != null)
						{
							DomainText = "(" + DomainAndIp.Domain + ")";
						}
					}
					
					// A traffic record is created and logged only the first time this combination
					// of process, local endpoint, remote endpoint and protocol is seen. Later
					// datagrams reuse the record for byte counting.
					TrafficInfo TrafficInfoBuffer = this.TrafficInfoList_Find(LspSocketExchangeBuffer.ProcessName, LocalIp, LocalPort, LspSocketExchangeBuffer.RemoteIp, LspSocketExchangeBuffer.RemotePort, LspSocketExchangeBuffer.Protocol);
					if (TrafficInfoBuffer == null)
					{
						TrafficInfoBuffer = new TrafficInfo();
						TrafficInfoBuffer.FlowGroupId = LspSocketExchangeBuffer.FlowGroupBuffer.FlowGroupId;
						TrafficInfoBuffer.LocalIp = LocalIp;
						TrafficInfoBuffer.LocalPort = LocalPort;
						TrafficInfoBuffer.RemoteIp = LspSocketExchangeBuffer.RemoteIp;
						TrafficInfoBuffer.RemoteIpString = LspSocketExchangeBuffer.RemoteIpString;
						TrafficInfoBuffer.RemotePort = LspSocketExchangeBuffer.RemotePort;
						TrafficInfoBuffer.RemotePortString = LspSocketExchangeBuffer.RemotePort.ToString();
						TrafficInfoBuffer.Protocol = LspSocketExchangeBuffer.Protocol;
						TrafficInfoBuffer.ProtocolString = Protocol;
						TrafficInfoBuffer.Domain = (DomainAndIp == null ? "" : DomainAndIp.Domain);
						TrafficInfoBuffer.ProcessName = LspSocketExchangeBuffer.ProcessName;
						if (true)
						{
							// An exception from Add is discarded. The record is still attached to
							// the exchange below, so its counters keep working even if the list
							// does not hold it.
							try
							{
								this.TrafficInfoList.Add(TrafficInfoBuffer);
							}
							catch
							{
							}
						}
						LspSocketExchangeBuffer.TrafficInfoBuffer = TrafficInfoBuffer;

						// Flows of a process whose name matches ExeFileName, ignoring case, are
						// counted but not logged.
						if (LspSocketExchangeBuffer.ProcessName.ToLower() != this.ExeFileName.ToLower())
						{
							JObject json = new JObject();
							json["ProcessName"] = LspSocketExchangeBuffer.ProcessName;
							json["FlowGroupId"] = LspSocketExchangeBuffer.FlowGroupBuffer.FlowGroupId;
							json["Protocol"] = Protocol;
							json["LocalIp:Port"] = LocalIpString + ":" + LocalPort;
							json["RemoteIp:Port"] = LspSocketExchangeBuffer.RemoteIpString + ":" + LspSocketExchangeBuffer.RemotePort + DomainText;
							json["Action"] = DomainSearch;
							this.AppendLog(10, json);
						}
					}

					// The packet exchange entry ties this listener and local endpoint to the
					// remote endpoint. CreateTime is refreshed on every datagram, whether the
					// entry was found or new.
					LspUdpIpPacketExchange LspUdpIpPacketExchangeBuffer = null;
					lock (this.LspUdpIpPacketExchangeListLock)
					{
						LspUdpIpPacketExchangeBuffer = this.LspUdpIpPacketExchangeList_Find(SocketListener, LocalIp, LocalPort, LspSocketExchangeBuffer.RemoteIp, LspSocketExchangeBuffer.RemotePort);
					}
					if (LspUdpIpPacketExchangeBuffer == null)
					{
						LspUdpIpPacketExchangeBuffer = new LspUdpIpPacketExchange();
						LspUdpIpPacketExchangeBuffer.SocketListener = SocketListener;
						LspUdpIpPacketExchangeBuffer.LocalIp = LocalIp;
						LspUdpIpPacketExchangeBuffer.LocalPort = LocalPort;
						LspUdpIpPacketExchangeBuffer.RemoteIp = LspSocketExchangeBuffer.RemoteIp;
						LspUdpIpPacketExchangeBuffer.RemotePort = LspSocketExchangeBuffer.RemotePort;
						LspUdpIpPacketExchangeBuffer.LspSocketExchangeBuffer = LspSocketExchangeBuffer;
						if (true)
						{
							lock (this.LspUdpIpPacketExchangeListLock)
							{
								this.LspUdpIpPacketExchangeList.Add(LspUdpIpPacketExchangeBuffer);
							}
						}
					}
					LspUdpIpPacketExchangeBuffer.CreateTime = DateTime.Now;

					// 0x45 is IPv4 with a five-word (20-byte) header; byte 1 is the type of
					// service.
					Buffer[0] = (byte)0x45;
					Buffer[1] = (byte)0x00;
					// Total length covers both headers and the payload. It is written big-endian
					// by reversing the little-endian bytes: a 100-byte payload gives 128, bytes 00
					// 80.
					Array.Copy(BitConverter.GetBytes(DataLength + 28), 0, Buffer, 2, 2);
					Array.Reverse(Buffer, 2, 2);
					// The identification counter wraps through the ushort cast. Bytes 6 and 7
					// below clear the flags and fragment offset.
					Array.Copy(BitConverter.GetBytes((ushort)(this.IpPacketIdentification++)), 0, Buffer, 4, 2);
					Buffer[6] = (byte)0x00;
					Buffer[7] = (byte)0x00;
					// TTL is 128 and protocol is 17 (UDP). The checksum field is zeroed before the
					// sum so it does not count itself.
					Buffer[8] = (byte)0x80;
					Buffer[9] = (byte)0x11;
					Buffer[10] = (byte)0x00;
					Buffer[11] = (byte)0x00;
					// Source is the local sender and destination is the recorded remote host; the
					// reversal turns both into network order.
					Array.Copy(BitConverter.GetBytes(LspUdpIpPacketExchangeBuffer.LocalIp), 0, Buffer, 12, 4);
					Array.Reverse(Buffer, 12, 4);
					Array.Copy(BitConverter.GetBytes(LspSocketExchangeBuffer.RemoteIp), 0, Buffer, 16, 4);
					Array.Reverse(Buffer, 16, 4);
					// This is the ones'-complement sum of the ten header words. Reading the words
					// little-endian and writing the result the same way still gives a valid
					// checksum, because this sum does not depend on byte order.
					UInt32 Sum = 0;
					for (int i = 0; i < 20; i += 2)
					{
						Sum += BitConverter.ToUInt16(Buffer, i);
					}
					// Carries are folded back into the low 16 bits: 0x12345 becomes 0x2346.
					while (Sum >> 16 != 0)
					{
						Sum = (Sum >> 16) + (Sum & 0x0000FFFF);
					}
					Array.Copy(BitConverter.GetBytes((UInt16)(~Sum)), 0, Buffer, 10, 2);
					// The UDP header holds the source port, the destination port, then the length
					// of header plus payload (100 bytes gives 108), all big-endian.
					Array.Copy(BitConverter.GetBytes(LspUdpIpPacketExchangeBuffer.LocalPort), 0, Buffer, 20, 2);
					Array.Reverse(Buffer, 20, 2);
					Array.Copy(BitConverter.GetBytes(LspSocketExchangeBuffer.RemotePort), 0, Buffer, 22, 2);
					Array.Reverse(Buffer, 22, 2);
					Array.Copy(BitConverter.GetBytes(DataLength + 8), 0, Buffer, 24, 2);
					Array.Reverse(Buffer, 24, 2);
					// In IPv4 a zero UDP checksum means no checksum, so only the IP header sum is
					// computed.
					Buffer[26] = (byte)0x00;
					Buffer[27] = (byte)0x00;

					// This counts as upload because the built packet runs from the local sender to
					// the remote host. Both totals include the 28 header bytes.
					TrafficAmountSend += 28 + DataLength;
					if (LspSocketExchangeBuffer.TrafficInfoBuffer != null)
					{
						LspSocketExchangeBuffer.TrafficInfoBuffer.UploadTrafficAmount += 28 + DataLength;
					}

					// The packet length passed here is 28 + DataLength, so only that prefix of the
					// buffer forms the packet.
					SendPacket SendPacketBuffer = new SendPacket(Buffer, (uint)(28 + DataLength), LspSocketExchangeBuffer.FlowGroupBuffer, false);
					SendPacketBuffer.Type = 0x190;
					this.SendSendPacketBuffer(SendPacketBuffer, LspSocketExchangeBuffer.FlowGroupBuffer);
				}
			}
			catch (Exception ex)
			{
				//监听器已关闭，因此接受操作已终止。
				AppendLog(393, "监听器已关闭，因此接受操作已终止。", ex);//监听器已关闭，因此接受操作已终止。
			}
			finally
			{
				try
				{
					if (SocketListener != null)
					{
						SocketListener.Close();
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// DNS  交换（本地）
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void LspDnsExchangeLocalWorker()
		{
			// The outer loop rebuilds the socket after any failure; the inner loop serves queries
			// until Unloading is set.
			while (!this.Unloading)
			{
				try
				{
					this.SocketLspDnsExchangeLocal = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, LocalDnsPort);
					// ExclusiveAddressUse stops another socket from binding the same LocalDnsPort
					// while this one holds it.
					this.SocketLspDnsExchangeLocal.ExclusiveAddressUse = true;
					this.SocketLspDnsExchangeLocal.Bind(localEndPoint);
					this.IOControlSocketForReceiveFrom(this.SocketLspDnsExchangeLocal);

					byte[] buf = new byte[1024 * 65];
					while (!this.Unloading)
					{
						EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
						int length = this.SocketLspDnsExchangeLocal.ReceiveFrom(buf, ref remoteEndPoint);
						DnsPacket dnsPacketBuffer = new DnsPacket(buf, 0, length);
						// Only packets with Status 1 and Response 0 are forwarded. All others,
						// including replies, are dropped here.
						if ((dnsPacketBuffer.Status == 1) && (dnsPacketBuffer.Response == 0))
						{
							String StringBuffer = "";
							BlockRulesDns BlockRulesDnsBuffer = null;
							// The first question whose name matches a DNS rule picks the upstream
							// server; with no match the query goes to LspOriginalDnsServerIp.
							// IsFromSelectedDnsServer repeats this choice for the reply, so the
							// two must stay in step.
							for (int i = 0; i < dnsPacketBuffer.QuestionList.Count; i++)
							{
								BlockRulesDnsBuffer = this.CheckForBlockRulesDns(dnsPacketBuffer.QuestionList[i].Name);
								if (BlockRulesDnsBuffer != null)
								{
									break;
								}
							}
							if (BlockRulesDnsBuffer != null)
							{
								StringBuffer = BlockRulesDnsBuffer.DnsServerIp;
							}
							else
							{
								StringBuffer = this.LspOriginalDnsServerIp;
							}
							if (true)
							{
								// The client endpoint is stored under the transaction ID so the
								// remote worker can send the reply back to it.
								LspDnsExchange LspDnsExchangeBuffer = new LspDnsExchange();
								LspDnsExchangeBuffer.TransactionID = dnsPacketBuffer.TransactionID;
								LspDnsExchangeBuffer.RemoteEndPoint = remoteEndPoint;
								lock (this.LspDnsExchangeListLock)
								{
									this.LspDnsExchangeList.Add(LspDnsExchangeBuffer);
								}
							}

							// The query leaves through the remote worker's socket, so its reply
							// arrives at that worker. If that socket is not yet set, or the server
							// string is not a valid IP, the call throws and the catch rebuilds
							// this socket a second later.
							remoteEndPoint = new IPEndPoint(IPAddress.Parse(StringBuffer), DnsServerPort);
							this.SocketLspDnsExchangeRemote.SendTo(buf, 0, length, SocketFlags.None, remoteEndPoint);
						}
					}
				}
				catch (Exception ex)
				{
					try
					{
						if (this.SocketLspDnsExchangeLocal != null)
						{
							this.SocketLspDnsExchangeLocal.Close();
						}
					}
					catch
					{
					}
					// Clearing the field lets the next pass start over. The one-second sleep keeps
					// a failing bind from spinning.
					this.SocketLspDnsExchangeLocal = null;
					this.NeedIOControlSocketForReceiveFrom = true;
					AppendLog(395, "如上一个异常所述，套接字未正确关闭。", ex);//如上一个异常所述，套接字未正确关闭。
					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// DNS  交换（远程）
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void LspDnsExchangeRemoteWorker()
		{
			while (!this.Unloading)
			{
				try
				{
					this.SocketLspDnsExchangeRemote = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					// ReceiveFrom needs a bound socket. Sending one byte to BroadcastIp:ProbePort
					// makes the system bind this unbound socket to a local port, which is where
					// forwarded queries get their replies.
					this.SocketLspDnsExchangeRemote.SendTo(new byte[1], new IPEndPoint(IPAddress.Parse(BroadcastIp), ProbePort));
					this.IOControlSocketForReceiveFrom(this.SocketLspDnsExchangeRemote);

					byte[] buf = new byte[1024 * 65];
					while (!this.Unloading)
					{
						EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
						int length = this.SocketLspDnsExchangeRemote.ReceiveFrom(buf, ref remoteEndPoint);
						DnsPacket dnsPacketBuffer = new DnsPacket(buf, 0, length);
						// A reply is kept only if it parses with Status 1, has Response 1 and
						// comes from the server chosen for its question. Anything else is dropped
						// without reaching the client.
						if ((dnsPacketBuffer.Status == 1) && (dnsPacketBuffer.Response == 1) && this.IsFromSelectedDnsServer(dnsPacketBuffer, remoteEndPoint))
						{
							StringBuilder sb = new StringBuilder(512);
							for (int i = 0; i < dnsPacketBuffer.AnswerList.Count; i++)
							{
								// Type 1 is an A record and type 5 a CNAME; other answer types are
								// ignored. An A answer needs a nonzero IP and IP text, and a CNAME
								// needs its target name.
								if (dnsPacketBuffer.AnswerList[i].Type == 0x0001 || dnsPacketBuffer.AnswerList[i].Type == 0x0005)
								{
									//域名、IP或域名CNAME是否为空
									if ((!String.IsNullOrWhiteSpace(dnsPacketBuffer.AnswerList[i].Name)) &&
										((dnsPacketBuffer.AnswerList[i].Type != 0x0001) || (dnsPacketBuffer.AnswerList[i].IP != 0 && !String.IsNullOrWhiteSpace(dnsPacketBuffer.AnswerList[i].IPString))) &&
										((dnsPacketBuffer.AnswerList[i].Type != 0x0005) || (!String.IsNullOrWhiteSpace(dnsPacketBuffer.AnswerList[i].CNAME))))
									{
										sb.Append(dnsPacketBuffer.AnswerList[i].Name + " >> " + (dnsPacketBuffer.AnswerList[i].Type == 0x0001 ? dnsPacketBuffer.AnswerList[i].IPString : dnsPacketBuffer.AnswerList[i].CNAME) + "\r\n");
										//缓存域名 ， IP
										//缓存域名， CNAME

										if (true)
										{
											//缓存域名 ， IP
											if (dnsPacketBuffer.AnswerList[i].Type == 0x0001)
											{
												// Each A answer is appended without checking for an
												// existing pair, so repeated lookups add repeated
												// entries.
												DomainAndIp DomainAndIpBuffer = new DomainAndIp();
												DomainAndIpBuffer.Domain = dnsPacketBuffer.AnswerList[i].Name;
												DomainAndIpBuffer.Ip = dnsPacketBuffer.AnswerList[i].IPString;
												if (true)
												{
													lock (this.DomainAndIpListLock)
													{
														this.DomainAndIpList.Add(DomainAndIpBuffer);
													}
												}
											}
										}

										//黑名单中的域名
										//为了确保符合黑名单的域名，应当进这个，不断的添加黑名单IP
										if (dnsPacketBuffer.AnswerList[i].Type == 0x0001)
										{
											for (int r = 0; r < this.BlockRulesDomainList.Count; r++)
											{
												BlockRulesDomain BlockRulesDomainBuffer = this.BlockRulesDomainList[r];
												if (dnsPacketBuffer.AnswerList[i].Name.EndsWith(BlockRulesDomainBuffer.Domain, StringComparison.OrdinalIgnoreCase))
												{
													// Black rules go to LspBlockRulesIpBlackList and the
													// others to LspBlockRulesIpList. The protocol
													// handling is the same in both.
													if (BlockRulesDomainBuffer.BlackRule)
													{
														//黑名单将会永存
														LspBlockRulesIp LspBlockRulesIpItem = new LspBlockRulesIp();
														LspBlockRulesIpItem.ProcessName = BlockRulesDomainBuffer.ProcessName;
														LspBlockRulesIpItem.RemoteIp_Min = dnsPacketBuffer.AnswerList[i].IP;
														LspBlockRulesIpItem.RemoteIp_Max = dnsPacketBuffer.AnswerList[i].IP;
														LspBlockRulesIpItem.RemotePort_Min = BlockRulesDomainBuffer.RemotePort_Min;
														LspBlockRulesIpItem.RemotePort_Max = BlockRulesDomainBuffer.RemotePort_Max;
														LspBlockRulesIpItem.Protocol = 0;
														LspBlockRulesIpItem.FlowGroupId = BlockRulesDomainBuffer.FlowGroupId;
														// Protocol 可选 adds one entry with Protocol 0 and
														// moves on to the next rule. The continue leaves the
														// lock normally.
														if (BlockRulesDomainBuffer.Protocol == "可选")
														{
															lock (this.LspBlockRulesIpBlackListLock)
															{
																this.LspBlockRulesIpBlackList.Add(LspBlockRulesIpItem);
																continue;
															}
														}
														//ICMP
														if (BlockRulesDomainBuffer.Protocol.IndexOf("ICMP", StringComparison.OrdinalIgnoreCase) != -1)
														{
															// Otherwise one entry is added for each protocol
															// name found in the text, so TCP/UDP adds two. The
															// JSON round trip makes a fresh copy each time, so
															// setting Protocol does not alter an entry already
															// added. Text that names none of the three adds
															// nothing.
															LspBlockRulesIpItem = JsonConvert.DeserializeObject<LspBlockRulesIp>(JsonConvert.SerializeObject(LspBlockRulesIpItem));
															LspBlockRulesIpItem.Protocol = (int)ProtocolType.Icmp;
															lock (this.LspBlockRulesIpBlackListLock)
															{
																this.LspBlockRulesIpBlackList.Add(LspBlockRulesIpItem);
															}
														}
														//TCP
														if (BlockRulesDomainBuffer.Protocol.IndexOf("TCP", StringComparison.OrdinalIgnoreCase) != -1)
														{
															LspBlockRulesIpItem = JsonConvert.DeserializeObject<LspBlockRulesIp>(JsonConvert.SerializeObject(LspBlockRulesIpItem));
															LspBlockRulesIpItem.Protocol = (int)ProtocolType.Tcp;
															lock (this.LspBlockRulesIpBlackListLock)
															{
																this.LspBlockRulesIpBlackList.Add(LspBlockRulesIpItem);
															}
														}
														//UDP
														if (BlockRulesDomainBuffer.Protocol.IndexOf("UDP", StringComparison.OrdinalIgnoreCase) != -1)
														{
															LspBlockRulesIpItem = JsonConvert.DeserializeObject<LspBlockRulesIp>(JsonConvert.SerializeObject(LspBlockRulesIpItem));
															LspBlockRulesIpItem.Protocol = (int)ProtocolType.Udp;
															lock (this.LspBlockRulesIpBlackListLock)
															{
																this.LspBlockRulesIpBlackList.Add(LspBlockRulesIpItem);
															}
														}

													}
													else
													{
														//寻找LspBlockRulesIpList流组规则相同的末尾
														int InsertIndex = 0;
														lock (this.LspBlockRulesIpListLock)
														{
															for (InsertIndex = 1; InsertIndex < this.LspBlockRulesIpList.Count; InsertIndex++)
															{
																if (this.LspBlockRulesIpList[InsertIndex - 1].FlowGroupId == BlockRulesDomainBuffer.FlowGroupId && this.LspBlockRulesIpList[InsertIndex].FlowGroupId != BlockRulesDomainBuffer.FlowGroupId)
																{
																	break;
																}
															}
														}
														if (InsertIndex > this.LspBlockRulesIpList.Count)
														{
															InsertIndex = this.LspBlockRulesIpList.Count;
														}

														// The entry is built and expanded by protocol
														// exactly as in the black-rule branch, but added to
														// LspBlockRulesIpList under its own lock.
														LspBlockRulesIp LspBlockRulesIpItem = new LspBlockRulesIp();
														LspBlockRulesIpItem.ProcessName = BlockRulesDomainBuffer.ProcessName;
														LspBlockRulesIpItem.RemoteIp_Min = dnsPacketBuffer.AnswerList[i].IP;
														LspBlockRulesIpItem.RemoteIp_Max = dnsPacketBuffer.AnswerList[i].IP;
														LspBlockRulesIpItem.RemotePort_Min = BlockRulesDomainBuffer.RemotePort_Min;
														LspBlockRulesIpItem.RemotePort_Max = BlockRulesDomainBuffer.RemotePort_Max;
														LspBlockRulesIpItem.Protocol = 0;
														LspBlockRulesIpItem.FlowGroupId = BlockRulesDomainBuffer.FlowGroupId;
														if (BlockRulesDomainBuffer.Protocol == "可选")
														{
															lock (this.LspBlockRulesIpListLock)
															{
																this.LspBlockRulesIpList.Add(LspBlockRulesIpItem);
															}
															continue;
														}
														//ICMP
														if (BlockRulesDomainBuffer.Protocol.IndexOf("ICMP", StringComparison.OrdinalIgnoreCase) != -1)
														{
															LspBlockRulesIpItem = JsonConvert.DeserializeObject<LspBlockRulesIp>(JsonConvert.SerializeObject(LspBlockRulesIpItem));
															LspBlockRulesIpItem.Protocol = (int)ProtocolType.Icmp;
															lock (this.LspBlockRulesIpListLock)
															{
																this.LspBlockRulesIpList.Add(LspBlockRulesIpItem);
															}
														}
														//TCP
														if (BlockRulesDomainBuffer.Protocol.IndexOf("TCP", StringComparison.OrdinalIgnoreCase) != -1)
														{
															LspBlockRulesIpItem = JsonConvert.DeserializeObject<LspBlockRulesIp>(JsonConvert.SerializeObject(LspBlockRulesIpItem));
															LspBlockRulesIpItem.Protocol = (int)ProtocolType.Tcp;
															lock (this.LspBlockRulesIpListLock)
															{
																this.LspBlockRulesIpList.Add(LspBlockRulesIpItem);
															}
														}
														//UDP
														if (BlockRulesDomainBuffer.Protocol.IndexOf("UDP", StringComparison.OrdinalIgnoreCase) != -1)
														{
															LspBlockRulesIpItem = JsonConvert.DeserializeObject<LspBlockRulesIp>(JsonConvert.SerializeObject(LspBlockRulesIpItem));
															LspBlockRulesIpItem.Protocol = (int)ProtocolType.Udp;
															lock (this.LspBlockRulesIpListLock)
															{
																this.LspBlockRulesIpList.Add(LspBlockRulesIpItem);
															}
														}

													}

												}
											}
										}
										//缓存域名， CNAME
										else
										{
											for (int z = 0; z < this.BlockRulesDomainList.Count; z++)
											{
												BlockRulesDomain BlockRulesDomainBuffer = this.BlockRulesDomainList[z];
												if (dnsPacketBuffer.AnswerList[i].Name.EndsWith(BlockRulesDomainBuffer.Domain, StringComparison.OrdinalIgnoreCase))
												{
													// The duplicate check compares Domain with == and is
													// case-sensitive, unlike the suffix match above.
													if (this.BlockRulesDomainList.FindIndex((BlockRulesDomain item) => { return item.Domain == dnsPacketBuffer.AnswerList[i].CNAME; }) == -1)
													{
														BlockRulesDomain BlockRulesDomainCNAME = new BlockRulesDomain();
														BlockRulesDomainCNAME.ProcessName = BlockRulesDomainBuffer.ProcessName;
														BlockRulesDomainCNAME.Domain = dnsPacketBuffer.AnswerList[i].CNAME;
														BlockRulesDomainCNAME.RemotePort_Min = BlockRulesDomainBuffer.RemotePort_Min;
														BlockRulesDomainCNAME.RemotePort_Max = BlockRulesDomainBuffer.RemotePort_Max;
														BlockRulesDomainCNAME.Protocol = BlockRulesDomainBuffer.Protocol;
														BlockRulesDomainCNAME.FlowGroupLevel = BlockRulesDomainBuffer.FlowGroupLevel;
														BlockRulesDomainCNAME.FlowGroupId = BlockRulesDomainBuffer.FlowGroupId;
														BlockRulesDomainCNAME.BlackRule = BlockRulesDomainBuffer.BlackRule;
														//插入规则
														this.BlockRulesDomainList.Add(BlockRulesDomainCNAME);
													}
												}
											}
										}
									}
								}
							}

							if (sb.Length > 0)
							{
								// All accepted answers of one reply go into a single log entry,
								// one name >> value line each.
								AppendLog(1, sb.ToString(), "");
							}

							//获取DNS交换信息
							LspDnsExchange LspDnsExchangeBuffer = null;
							if (true)
							{
								lock (this.LspDnsExchangeListLock)
								{
									// The reply is matched to its client by transaction ID only.
									// The first stored entry with that ID wins, and a reply with
									// no entry is not sent anywhere.
									LspDnsExchangeBuffer = this.LspDnsExchangeList.Find((LspDnsExchangeItemBuffer) =>
									{
										return LspDnsExchangeItemBuffer.TransactionID == dnsPacketBuffer.TransactionID;
									});
								}
							}
							if (LspDnsExchangeBuffer != null)
							{
								// The unchanged reply bytes go back out through the local socket,
								// so the client sees them come from LocalDnsPort.
								this.SocketLspDnsExchangeLocal.SendTo(buf, 0, length, SocketFlags.None, LspDnsExchangeBuffer.RemoteEndPoint);
							}
						}
					}
				}
				catch (Exception ex)
				{
					try
					{
						if (this.SocketLspDnsExchangeRemote != null)
						{
							this.SocketLspDnsExchangeRemote.Close();
						}
					}
					catch
					{
					}
					this.SocketLspDnsExchangeRemote = null;
					this.NeedIOControlSocketForReceiveFrom = true;
					AppendLog(396, "如上一个异常所述，套接字未正确关闭。", ex);//如上一个异常所述，套接字未正确关闭。
					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// 应答是否来自为该查询选定的DNS服务器
		/// </summary>
		private bool IsFromSelectedDnsServer(DnsPacket dnsPacketBuffer, EndPoint remoteEndPoint)
		{
			// Rejects sources that are not IP endpoints or whose port is not DnsServerPort.
			IPEndPoint SourceEndPoint = remoteEndPoint as IPEndPoint;
			if (SourceEndPoint == null || SourceEndPoint.Port != DnsServerPort)
			{
				return false;
			}
			BlockRulesDns BlockRulesDnsBuffer = null;
			// A reply carries the question section of its query, so the same rule lookup as in
			// LspDnsExchangeLocalWorker picks the same server.
			for (int i = 0; i < dnsPacketBuffer.QuestionList.Count; i++)
			{
				BlockRulesDnsBuffer = this.CheckForBlockRulesDns(dnsPacketBuffer.QuestionList[i].Name);
				if (BlockRulesDnsBuffer != null)
				{
					break;
				}
			}
			String ServerIp = BlockRulesDnsBuffer != null ? BlockRulesDnsBuffer.DnsServerIp : this.LspOriginalDnsServerIp;
			IPAddress ServerAddress;
			// A server string that does not parse as an IP makes the check fail, so such replies
			// are dropped.
			return IPAddress.TryParse(ServerIp, out ServerAddress) && ServerAddress.Equals(SourceEndPoint.Address);
		}
	}//BribetroFD
}
