/*
 * Queues event XML strings produced elsewhere, raises them to a subclass through virtual OnXxx
 * callbacks, and also builds exception, message and notify events of its own. PushEventStack
 * appends each string to a shared FIFO list under m_EventMutex and, for notify events, adjusts
 * per-activity thread counters kept under m_CounterMutex. The thread started by the constructor
 * pops strings with PopEvent, parses them and switches on EVENT/NAME to the matching static
 * TriggerXxx method, while EventProc runs the same dispatch synchronously on the caller's thread.
 * Each TriggerXxx checks a static enable flag, reads fields by XPath and calls the virtual handler
 * on m_EventSink, the instance the constructor last stored. Parse failures go through
 * SendMWPexception, which raises OnException directly instead of queueing it.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using MWPBridgeDLL;
namespace MWP_API
{
	public class MWPevents :ApiBase
	{
		/// <summary>
		/// Guards m_EventStack across threads. A Mutex is owned by the thread that waits on it and
		/// can be re-entered by that thread, so a handler raised while PushEventStack holds it can
		/// queue further events on the same thread.
		/// </summary>
		private static Mutex m_EventMutex = new Mutex();
		/// <summary>
		/// Static, so each constructor call replaces this reference with the thread it starts. The
		/// stop flag that ends a thread is per instance.
		/// </summary>
		private static Thread m_EventThread = null;
		/// <summary>
		/// Used as a FIFO queue despite the name: PushEventStack appends at the end and PopEvent
		/// removes index 0. It holds raw event XML strings, and PushEventStack bounds it at 100000
		/// entries.
		/// </summary>
		private static List<string> m_EventStack = new List<string>();
		/// <summary>
		/// Running totals of the start/stop notify events seen by PushEventStack: each start adds 1
		/// and each stop subtracts 1, all under m_CounterMutex. Nothing keeps a counter from going
		/// negative when a stop arrives without its start.
		/// </summary>
		private static int m_FetchThreadCount = 0;
		private static int m_WashThreadCount = 0;
		private static int m_RBLthreadCount = 0;
		private static int m_FAthreadCount = 0;
		/// <summary>
		/// Guards only the four thread counters. PushEventStack takes it while already holding
		/// m_EventMutex, so where both are held the order is event mutex first, then counter mutex.
		/// </summary>
		static Mutex m_CounterMutex = new Mutex();
		/// <summary>
		/// Static flags read by the static TriggerXxx methods, all true by default. When a flag is
		/// false, the matching typed handler is skipped, but queued events still reach OnEvent.
		/// </summary>
		private static bool m_FetchEventEnable = true;
		private static bool m_WashEventEnable = true;
		private static bool m_RBLeventEnable = true;
		private static bool m_FirstAlertEventEnable = true;
		private static bool m_DeleteEventEnable = true;
		private static bool m_ExceptionEventEnable = true;
		private static bool m_FetchDoneEventEnable = true;
		private static bool m_SendDoneEventEnable = true;
		private static bool m_DeleteDoneEventEnable = true;
		private static bool m_NotifyEventEnable = true;
		private static bool m_SentMailEventEnable = true;

		/// <summary>
		/// Per-instance stop request that EventThreadProc polls once per loop iteration. It is
		/// volatile so the worker sees a write made by Shutdown on another thread. Setting it does
		/// not interrupt a handler already running; the loop ends after the current event.
		/// </summary>
		private volatile bool m_WatchdogThreadStop;
		//------------------------------------------------------
		// property settings
		//------------------------------------------------------
		public static int FetchThreadCount
		{
			// Read under m_CounterMutex so the value is ordered with updates made under the same
			// mutex on other threads.
			get
			{
				int retVal = 0;
				m_CounterMutex.WaitOne();
				retVal = m_FetchThreadCount;
				m_CounterMutex.ReleaseMutex();
				return retVal;
			}
		}
		public static int WashThreadCount
		{
			// Same locked read as FetchThreadCount, for the wash counter.
			get
			{
				int retVal = 0;
				m_CounterMutex.WaitOne();
				retVal = m_WashThreadCount;
				m_CounterMutex.ReleaseMutex();
				return retVal;
			}
		}

		public static int RBLthreadCount
		{
			// Same locked read, for the counter moved by RBL start/stop notifies.
			get
			{
				int retVal = 0;
				m_CounterMutex.WaitOne();
				retVal = m_RBLthreadCount;
				m_CounterMutex.ReleaseMutex();
				return retVal;
			}
		}

		public static int FAthreadCount
		{
			// Same locked read, for the counter moved by first-alert start/stop notifies.
			get
			{
				int retVal = 0;
				m_CounterMutex.WaitOne();
				retVal = m_FAthreadCount;
				m_CounterMutex.ReleaseMutex();
				return retVal;
			}
		}

		//------------------------------------------------------
		// static variable to turn on or off specific trigger
		// events. Default state of all Event Enable flags is 
		// enabled (true).
		//------------------------------------------------------
		public bool FetchEventEnable
		{
			// These are instance properties over static fields, so setting a flag on any instance
			// changes it for every instance and for all static triggers.
			get{return m_FetchEventEnable;}
			set{m_FetchEventEnable = value;}
		}
		public bool WashEventEnable
		{
			get{return m_WashEventEnable;}
			set{m_WashEventEnable = value;}
		}
		public bool RBLeventEnable
		{
			// TriggerOnRegExEmail checks this same field, so it gates regex events as well.
			get{return m_RBLeventEnable;}
			set{m_RBLeventEnable = value;}
		}
		public bool RFirstAlertEventEnable
		{
			// Backed by m_FirstAlertEventEnable, the field TriggerOnFirstAlertEmail checks.
			get{return m_FirstAlertEventEnable;}
			set{m_FirstAlertEventEnable = value;}
		}
		public bool DeleteEventEnable
		{
			get{return m_DeleteEventEnable;}
			set{m_DeleteEventEnable = value;}
		}
		public bool ExceptionEventEnable
		{
			// TriggerOnMessage checks this same field, so turning it off silences both exception
			// and message events.
			get{return m_ExceptionEventEnable;}
			set{m_ExceptionEventEnable = value;}
		}
		public bool FetchDoneEventEnable
		{
			// TriggerOnWashDone checks this same field, so it gates wash-done events as well.
			get{return m_FetchDoneEventEnable;}
			set{m_FetchDoneEventEnable = value;}
		}
		public bool SendDoneEventEnable
		{
			get{return m_SendDoneEventEnable;}
			set{m_SendDoneEventEnable = value;}
		}
		public bool DeleteDoneEventEnable
		{
			get{return m_DeleteDoneEventEnable;}
			set{m_DeleteDoneEventEnable = value;}
		}
		public bool NotifyEventEnable
		{
			get{return m_NotifyEventEnable;}
			set{m_NotifyEventEnable = value;}
		}
		
		public bool SentMailEventEnable
		{
			get{return m_SentMailEventEnable;}
			set{m_SentMailEventEnable = value;}
		}
			
		//------------------------------------------------------
		// methods
		//------------------------------------------------------
		public void PurgeFetchEvents()
		{
			// Each PurgeXxx passes the NAME text that PurgeEvents looks for after "<NAME>" in the
			// queued XML. Events already popped or being dispatched are not affected.
			PurgeEvents("MWPFETCHMAIL");
		}
		
		public void PurgeWashEvents()
		{
			PurgeEvents("MWPWASHEDMAIL");
		}
		
		public void PurgeDeleteEvents()
		{
			PurgeEvents("MWPDELETEMAIL");
		}
		
		public void PurgeExceptionEvents()
		{
			PurgeEvents("MWPEXCEPTION");
		}
		
		public void PurgeFetchDoneEvents()
		{
			PurgeEvents("MWPFETCHDONE");
		}
		
		public void PurgeSendDoneEvents()
		{
			PurgeEvents("MWPSENDDONE");
		}
		
		public void PurgeDeleteDoneEvents()
		{
			PurgeEvents("MWPDELETEDONE");
		}
		
		public void PurgeNotifyEvents()
		{
			PurgeEvents("MWPNOTIFY");
		}
		
		public void PurgeSentMailEvents()
		{
			PurgeEvents("MWPSENTMAIL");
		}
		
		public void PurgeRBLevents()
		{
			PurgeEvents("MWP_RBL_MAIL");
		}
		
		public void PurgeFirstAlertEvents()
		{
			PurgeEvents("MWPFIRSTALERTMAIL");
		}
		public void PurgeAllEvents()
		{
			// "*" is the one value PurgeEvents treats as clear-everything rather than as a name to
			// match.
			PurgeEvents("*");
		}
		
		//=================================================================
		// MWPevents - Class Constructor.  This constructor will start
		// the thread that events will be executed (i.e. raised) on.
		//=================================================================
		public MWPevents()
		{
			// m_EventSink must be static because the static triggers read it. From here on, the
			// latest constructed instance receives every event, including those dispatched by
			// threads that earlier instances started.
			m_EventSink = this;
			m_WatchdogThreadStop = false;
			// The worker can start before the capacity change below because PushEventStack,
			// PopEvent and the capacity change all take m_EventMutex.
			m_EventThread = new Thread(new ThreadStart(EventThreadProc));
			m_EventThread.Priority = ThreadPriority.Normal;
			m_EventThread.Start();
			// Capacity is only a preallocation; the queue size limit is enforced in
			// PushEventStack. The queue is shared, so it is grown under m_EventMutex and never
			// set below the events already queued.
			m_EventMutex.WaitOne();
			try
			{
				if(m_EventStack.Capacity < 10000)
					m_EventStack.Capacity = 10000;
			}
			finally
			{
				m_EventMutex.ReleaseMutex();
			}
			m_PersitsSet = System.DateTime.UtcNow.AddMinutes(60);
		}
		
		//=================================================================
		// ~MWPevents - Class Destructor.
		//=================================================================
		~MWPevents()
		{
		}
		
		/// <summary>
		/// Clears the queue before asking the worker to stop, so events still waiting are dropped
		/// instead of dispatched. Only this instance's thread sees the flag. The thread is not
		/// joined, so Shutdown can return while a handler is still running.
		/// </summary>
		public void Shutdown()
		{
			try
			{
				PurgeAllEvents();
				m_WatchdogThreadStop = true;
			}
			catch(Exception e)
			{
				SendMWPexception(e.Source,e.StackTrace,e.Message,"");
			}
		}
		/// <summary>
		/// Gives the same count as EventQueSize, but is static so it can be read without an
		/// instance.
		/// </summary>
		public static int EventStackCount
		{
			get
			{
				int retVal = 0;
				m_EventMutex.WaitOne();
				try
				{
					retVal = m_EventStack.Count;
				}
				catch
				{
				}
				finally
				{
					m_EventMutex.ReleaseMutex();
				}
				return retVal;
			}
		}
		//=================================================================
		// PushEventStack - insert a MWP event xml doc into the event stack.
		//=================================================================
		public static void PushEventStack(string sxml)
		{
			// The string is queued before it is parsed. Malformed XML therefore still enters the
			// queue and is rejected later by the worker; here the parse failure only skips the
			// counter update and is swallowed by the empty catch.
			XmlDocument doc = new XmlDocument();
			
			try
			{
				// WaitOne sits inside try so the finally always releases. Every step below,
				// including the overflow report, runs with the mutex held.
				m_EventMutex.WaitOne();
				m_EventStack.Add(sxml);
				doc.LoadXml(sxml);
				string name = doc.SelectSingleNode("EVENT/NAME").InnerXml;
				// Counters change at enqueue time, not at dispatch. FetchThreadCount and the
				// others can therefore move before the matching OnNotify has been raised.
				if(name == "MWPNOTIFY")
				{
					// NOTIFYID holds the enum's integer value, the form SendMWPnotfication writes.
					// A non-numeric value throws and leaves the counters unchanged.
					eNotifyEventId NotifyEventId = (eNotifyEventId)Convert.ToInt32(doc.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID").InnerXml);
					switch(NotifyEventId)
					{
						case eNotifyEventId.eAccountFetchStart:
							IncFetchThreadCount(+1);
							break;
						case eNotifyEventId.eAccountFetchStop:
							IncFetchThreadCount(-1);
							break;
						case eNotifyEventId.eAccountWashStart:
							IncWashThreadCount(+1);
							break;
						case eNotifyEventId.eAccountWashStop:
							IncWashThreadCount(-1);
							break;
						case eNotifyEventId.eAccountRBLstart:
							IncRBLthreadCount(+1);
							break;
						case eNotifyEventId.eAccountRBLstop:
							IncRBLthreadCount(-1);
							break;
						case eNotifyEventId.eAccountFirstAlertStart:
							IncFAthreadCount(+1);
							break;
						case eNotifyEventId.eAccountFirstAlertStop:
							IncFAthreadCount(-1);
							break;
					}
				}
				// Example of the bound: the push that makes the count 100001 drops the oldest
				// string at index 0, bringing the count back to 100000. It then raises an
				// exception event synchronously on this thread while the mutex is still held.
				if(m_EventStack.Count > 100000)
				{
					m_EventStack.RemoveAt(0);
					SendMWPexception("MWPapp","PushEventStack","Event Stack Overflow","");
				}
			}
			catch
			{
			}
			finally
			{
				m_EventMutex.ReleaseMutex();
			}
		}
		//=================================================================
		// EventQueSize - returns the number of queued events.
		//=================================================================
		public int EventQueSize()
		{
			// Snapshot only: the worker may pop as soon as the mutex is released.
			int cnt = 0;
			m_EventMutex.WaitOne();
			try
			{
				cnt = m_EventStack.Count;
			}
			catch
			{
			}
			finally
			{
				m_EventMutex.ReleaseMutex();
			}
			return cnt;
		}	
		//=================================================================
		// PopEvent - remove and return the oldest event in the event
		// queue (in Xml string form).
		//=================================================================
		public string PopEvent()
		{
			// Returns "" when the queue is empty. Callers treat "" as the nothing-queued signal,
			// so a queued empty string cannot be told apart from an empty queue.
			m_EventMutex.WaitOne();
			string sXml = "";
			try
			{
				if(m_EventStack.Count > 0)
				{
					sXml = m_EventStack[0];				
					// RemoveAt(0) shifts every remaining entry, so each pop costs time in
					// proportion to the queue length.
					m_EventStack.RemoveAt(0);
				}
			}
			catch
			{
			}
			finally
			{
				m_EventMutex.ReleaseMutex();
			}
			return sXml;
		}
		//---------------------------------------------------
		// IncFetchThreadCount 
		//---------------------------------------------------
		public static void IncFetchThreadCount(int inc)
		{
			// The log line reads the counter after the mutex is released, so under concurrent
			// updates it may show a later value.
			m_CounterMutex.WaitOne();
			m_FetchThreadCount += inc;
			m_CounterMutex.ReleaseMutex();
			API_Logger("EventThread",eLogLevel.debug,"FetchThreadCount " + m_FetchThreadCount.ToString());
		}
		//---------------------------------------------------
		// ResetFetchThreadCount 
		//---------------------------------------------------
		public static void ResetFetchThreadCount()
		{
			// Sets the counter to zero regardless of outstanding starts. A later stop notify will
			// then take it below zero, for example to -1.
			m_CounterMutex.WaitOne();
			m_FetchThreadCount = 0;
			m_CounterMutex.ReleaseMutex();
			API_Logger("EventThread",eLogLevel.debug,"ResetFetchThreadCount " + m_FetchThreadCount.ToString());
		}
		//---------------------------------------------------
		// ResetWashThreadCount 
		//---------------------------------------------------
		public static void ResetWashThreadCount()
		{
			// Same as ResetFetchThreadCount, for the wash counter.
			m_CounterMutex.WaitOne();
			m_WashThreadCount = 0;
			m_CounterMutex.ReleaseMutex();
			API_Logger("EventThread",eLogLevel.debug,"ResetWashThreadCount " + m_WashThreadCount.ToString());
		}
		//---------------------------------------------------
		// IncWashThreadCount 
		//---------------------------------------------------
		public static void IncWashThreadCount(int inc)
		{
			// The amount is signed: PushEventStack passes +1 for a start and -1 for a stop.
			m_CounterMutex.WaitOne();
			m_WashThreadCount += inc;
			m_CounterMutex.ReleaseMutex();
			API_Logger("EventThread",eLogLevel.debug,"IncWashThreadCount " + m_WashThreadCount.ToString());
		}
		//---------------------------------------------------
		// IncRBLthreadCount
		//---------------------------------------------------
		public static void IncRBLthreadCount(int inc)
		{
			// Unlike the fetch and wash counters, this one writes no log line.
			m_CounterMutex.WaitOne();
			m_RBLthreadCount += inc;
			m_CounterMutex.ReleaseMutex();
		}

		//---------------------------------------------------
		// IncFAthreadCount
		//---------------------------------------------------
		public static void IncFAthreadCount(int inc)
		{
			m_CounterMutex.WaitOne();
			m_FAthreadCount += inc;
			m_CounterMutex.ReleaseMutex();
		}

		//---------------------------------------------------
		// EventThreadProc - parses event xml into a
		// structure the represents the event.  This will
		// cause the triggering of the event through calls
		// to the appropriate wrapper
		//---------------------------------------------------
		private void EventThreadProc()
		{
			// One XmlDocument is reused for every event, and LoadXml replaces its contents.
			// Handlers receive this same object, so a handler that keeps the document past its
			// call will see it overwritten by the next event.
			XmlDocument doc = new XmlDocument();
			// Declared outside the loop so the catch can attach the failing event's XML to its
			// report.
			string sXml = "";
			// Anything that escapes the inner catch, for example from the exception report itself,
			// reaches the outer empty catch. The thread then ends without a log entry.
			try
			{
				while(!m_WatchdogThreadStop)
				{
					try
					{
						sXml = PopEvent();
						if(sXml != "")
						{
							// Removes every U+0011 character; XML 1.0 does not allow that
							// character, so LoadXml would otherwise reject the event.
							sXml = sXml.Replace("\x11","");
							doc.LoadXml(sXml);
							// Every event must have EVENT/NAME; without it SelectSingleNode
							// returns null, InnerXml throws, and the event is reported below.
							string name = doc.SelectSingleNode("EVENT/NAME").InnerXml;
							// OnEvent is raised first for every parsed event, regardless of the
							// enable flags. This includes names the switch below does not handle.
							TriggerOnEvent(doc);
							switch(name)
							{
								case "MWPEXCEPTION":
									TriggerOnException(doc);
									break;
								case "MWPMESSAGE":
									TriggerOnMessage(doc);
									break;
								case "MWPNOTIFY":
									eNotifyEventId NotifyEventId = (eNotifyEventId)Convert.ToInt32(doc.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID").InnerXml);
									// Watchdog notifies go only to OnWatchDogTick, with the bool
									// returned by MWPapi.WatchDogToggle; they never reach
									// OnNotify.
									if(NotifyEventId == eNotifyEventId.eAPPwatchDog)
									{
										TriggerOnWatchDogTick(MWPapi.WatchDogToggle());
									}
									else
									{
										switch(NotifyEventId)
										{
											// For eServerReady only OnNotify is raised;
											// TriggerOnServerReady is not called from this
											// dispatch.
											case eNotifyEventId.eServerReady:
												// do nothing
												break;
											case eNotifyEventId.eCachingActive:
												// The caching flag is set before OnNotify runs, so a
												// handler that reads MWPapi.CachingActive sees the
												// new state.
												MWPapi.CachingActive = true;
												break;
											case eNotifyEventId.eCachingComplete:
												MWPapi.CachingActive = false;
												break;
											case eNotifyEventId.eDatabaseUpdateStatus:
												// The sink gets OnDatabaseUpgradeEvent first, then
												// OnNotify for the same document.
												TriggerOnDatabaseUpgrade(doc);
												break;
										}
										TriggerOnNotify(doc);
									}
									break;
								case "MWPFETCHMAIL":
									TriggerOnFetchEmail(doc);
									break;
								case "MWPWASHEDMAIL":
									// With extra logging on, the whole event XML is logged before
									// the handler runs.
									if(MWPapi.ExtraLogging)
										API_Logger("EventThread",eLogLevel.info,doc.OuterXml,name);
									TriggerOnWashedEmail(doc);
									break;
								case "MWP_RBL_MAIL":
									if(MWPapi.ExtraLogging)
										API_Logger("EventThread",eLogLevel.info,doc.OuterXml,name);
									TriggerOnRBL_Email(doc);
									break;
								case "MWPFIRSTALERTMAIL":
									if(MWPapi.ExtraLogging)
										API_Logger("EventThread",eLogLevel.info,doc.OuterXml,name);
									TriggerOnFirstAlertEmail(doc);
									break;
								case "MWP_REGEX_MAIL":
									if(MWPapi.ExtraLogging)
										API_Logger("EventThread",eLogLevel.info,doc.OuterXml,name);
									TriggerOnRegExEmail(doc);
									break;
								case "MWPFETCHDONE":
									if(MWPapi.ExtraLogging)
										API_Logger("EventThread",eLogLevel.info,doc.OuterXml,name);
									TriggerOnFetchDone(doc);
									// RAM and CPU are measured after OnFetchDone returns, so the
									// figures include whatever work the handler did.
									float availRAMfetch = AvailableRAM();
									float cpuUsageFetch = CurrentCpuUsage();
									API_Logger(System.Windows.Forms.Application.ProductName,eLogLevel.info,name + "\tAvailableRAM: " + availRAMfetch.ToString() + " MB\tCpuUsage: " + cpuUsageFetch.ToString()); 
									break;
								case "MWPDELETEMAIL":
									TriggerOnDeleteEmail(doc);
									break;
								case "MWPDELETEDONE":
									TriggerOnDeleteDone(doc);
									break;
								case "MWPSENTMAIL":
									TriggerOnSentEmail(doc);
									break;
								case "MWPSENDDONE":
									TriggerOnSendDone(doc);
									break;
								case "MWPWASHDONE":
									if(MWPapi.ExtraLogging)
										API_Logger("EventThread",eLogLevel.info,doc.OuterXml,"Events");
									TriggerOnWashDone(doc);
									float availRAMwash = AvailableRAM();
									float cpuUsageWash = CurrentCpuUsage();
									API_Logger(System.Windows.Forms.Application.ProductName,eLogLevel.info,name + "\tAvailableRAM: " + availRAMwash.ToString() + " MB\tCpuUsage: " + cpuUsageWash.ToString()); 
									break;
							}
						}
						else
						{
							// With nothing queued, the loop polls every 1 ms instead of blocking
							// on a signal. When idle, the stop flag is therefore seen within about
							// a millisecond.
							System.Threading.Thread.Sleep(1);
						}
					}
					catch(Exception e)
					{
						API_Logger("MWPapi.EventThreadProc()",eLogLevel.error,e.Message);
						// Reported as an exception event along with the XML that failed; the loop
						// then goes on with the next event.
						SendMWPexception(e.Source,e.StackTrace,e.Message,sXml);
					}
				}
			}
			catch
			{}
		}

		/// <summary>
		/// Runs the same dispatch as EventThreadProc, but synchronously on the caller's thread and
		/// without touching the queue or the thread counters. The two switches are separate copies,
		/// so a change to one does not reach the other.
		/// </summary>
		public static void EventProc(string sxml)
		{
			// A fresh XmlDocument is created per call, so handlers here receive a document that
			// later events do not overwrite.
			XmlDocument doc = new XmlDocument();
			
			try
			{
				try
				{
					// An empty string does nothing but sleep 1 ms on the caller's thread.
					if(sxml != "")
					{
						sxml = sxml.Replace("\x11","");
						doc.LoadXml(sxml);
						string name = doc.SelectSingleNode("EVENT/NAME").InnerXml;
						// As in the worker, OnEvent runs before the type-specific handler.
						TriggerOnEvent(doc);
						switch(name)
						{
							case "MWPEXCEPTION":
								TriggerOnException(doc);
								break;
							case "MWPMESSAGE":
								TriggerOnMessage(doc);
								break;
							case "MWPNOTIFY":
								eNotifyEventId NotifyEventId = (eNotifyEventId)Convert.ToInt32(doc.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID").InnerXml);
								if(NotifyEventId == eNotifyEventId.eAPPwatchDog)
								{
									TriggerOnWatchDogTick(MWPapi.WatchDogToggle());
								}
								else
								{
									switch(NotifyEventId)
									{
										case eNotifyEventId.eServerReady:
											// do nothing
											break;
										case eNotifyEventId.eCachingActive:
											MWPapi.CachingActive = true;
											break;
										case eNotifyEventId.eCachingComplete:
											MWPapi.CachingActive = false;
											break;
										case eNotifyEventId.eDatabaseUpdateStatus:
											TriggerOnDatabaseUpgrade(doc);
											break;
									}
									TriggerOnNotify(doc);
								}
								break;
							case "MWPFETCHMAIL":
								TriggerOnFetchEmail(doc);
								break;
							case "MWPWASHEDMAIL":
								if(MWPapi.ExtraLogging)
									API_Logger("EventThread",eLogLevel.info,doc.OuterXml,name);
								TriggerOnWashedEmail(doc);
								break;
							case "MWP_RBL_MAIL":
								if(MWPapi.ExtraLogging)
									API_Logger("EventThread",eLogLevel.info,doc.OuterXml,name);
								TriggerOnRBL_Email(doc);
								break;
							case "MWPFIRSTALERTMAIL":
								if(MWPapi.ExtraLogging)
									API_Logger("EventThread",eLogLevel.info,doc.OuterXml,name);
								TriggerOnFirstAlertEmail(doc);
								break;
							case "MWP_REGEX_MAIL":
								if(MWPapi.ExtraLogging)
									API_Logger("EventThread",eLogLevel.info,doc.OuterXml,name);
								TriggerOnRegExEmail(doc);
								break;
							case "MWPFETCHDONE":
								if(MWPapi.ExtraLogging)
									API_Logger("EventThread",eLogLevel.info,doc.OuterXml,name);
								TriggerOnFetchDone(doc);
								float availRAMfetch = AvailableRAM();
								float cpuUsageFetch = CurrentCpuUsage();
								API_Logger(System.Windows.Forms.Application.ProductName,eLogLevel.info,name + "\tAvailableRAM: " + availRAMfetch.ToString() + " MB\tCpuUsage: " + cpuUsageFetch.ToString()); 
								break;
							case "MWPDELETEMAIL":
								TriggerOnDeleteEmail(doc);
								break;
							case "MWPDELETEDONE":
								TriggerOnDeleteDone(doc);
								break;
							case "MWPSENTMAIL":
								TriggerOnSentEmail(doc);
								break;
							case "MWPSENDDONE":
								TriggerOnSendDone(doc);
								break;
							case "MWPWASHDONE":
								if(MWPapi.ExtraLogging)
									API_Logger("EventThread",eLogLevel.info,doc.OuterXml,"Events");
								TriggerOnWashDone(doc);
								float availRAMwash = AvailableRAM();
								float cpuUsageWash = CurrentCpuUsage();
								API_Logger(System.Windows.Forms.Application.ProductName,eLogLevel.info,name + "\tAvailableRAM: " + availRAMwash.ToString() + " MB\tCpuUsage: " + cpuUsageWash.ToString()); 
								break;
						}
					}
					else
					{
						System.Threading.Thread.Sleep(1);
					}
				}
				catch(Exception e)
				{
					API_Logger("MWPapi.EventThreadProc()",eLogLevel.error,e.Message);
					SendMWPexception(e.Source,e.StackTrace,e.Message,sxml);
					// The rethrown exception is caught by the outer empty catch, so EventProc
					// never throws to its caller. Failures surface only as the log line and the
					// OnException event.
					throw new Exception(e.Message);
				}
			}
			catch
			{}
		}
		
		//------------------------------------------------------------
		// static TriggerXxx functions are called by the MWP
		// event thread to trigger events.  The event is triggered
		// when the event sink is not null.
		//------------------------------------------------------------
		public static void TriggerOnWatchDogTick(bool State)
		{
			try
			{
				// ResetLastDateTime is called before the sink check, so it runs even when no sink
				// is set.
				ResetLastDateTime();
				if(m_EventSink != null)
				{
					m_EventSink.OnWatchDogTick(m_EventSink,State);
				}
			}
			catch(Exception e)
			{
				SendMWPexception(e.Source,e.StackTrace,e.Message,"");
			}
		}
			
		/// <summary>
		/// The default handlers are empty. A subclass overrides the ones it needs, and the static
		/// triggers call them on m_EventSink with the sink itself as sender.
		/// </summary>
		public virtual void OnWatchDogTick(Object sender, bool State){}
		
		public virtual void OnWatchDogTimeout(Object sender, int Milliseconds){}
		
		
		
		
		/// <summary>
		/// Called from outside the event dispatch. It has no enable flag and reports handler
		/// failures through SendMWPexception.
		/// </summary>
		public static void TriggerOnServerReady(TimeSpan ReadyTimeSpan)
		{
			try
			{
				if(m_EventSink != null)
				{
					m_EventSink.OnServerReady(m_EventSink,ReadyTimeSpan);
				}
			}
			catch(Exception e)
			{
				SendMWPexception(e.Source,e.StackTrace,e.Message,"");
			}
		}
			
		public virtual void OnServerReady(Object sender,TimeSpan ReadyTimeSpan){}
		
		
		
		//---------------------------------------------------
		// TriggerOnFetchEmail
		//---------------------------------------------------
		public static void TriggerOnFetchEmail(XmlDocument Xml)
		{
			// Checked before the try, so a disabled flag skips parsing as well as the handler.
			if(!m_FetchEventEnable)
				return;
			try
			{
				// Every element read here except DOWNLOADPERIOD must exist. For a missing one,
				// SelectSingleNode returns null, InnerXml throws and the catch reports it, so
				// OnFetchEmail is not raised. Text fields pass through Util.FastXmlDecode, while
				// USER is taken raw.
				string uid = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/UID").InnerXml);
				string accountNameText = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/ACCOUNT_TEXT").InnerXml);
				string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/ACCOUNT").InnerXml);
				string date = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/DATE").InnerXml);
				string from = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/FROM").InnerXml);
				string to = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/TO").InnerXml);
				string subject = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/SUBJECT").InnerXml);
				// SIZE must parse as an Int32. An empty or non-numeric value throws
				// FormatException and aborts the event the same way.
				int sizeBytes = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/SIZE").InnerXml);
				string user = Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/USER").InnerXml;
				// -1 marks a missing DOWNLOADPERIOD element. An element that is present but empty
				// still throws in Convert.ToInt32.
				int downloadPeriod = -1;
				if(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/DOWNLOADPERIOD") != null)
					downloadPeriod = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFETCHMAIL/DOWNLOADPERIOD").InnerXml);
				// An empty UID, ACCOUNT or ACCOUNT_TEXT is turned into an exception, so the event
				// becomes an exception report and the sink is not called.
				if(uid == "")
				{
					throw new Exception("Empty UID in TriggerOnFetchEmail");
				}
				if(accountName == "")
				{
					throw new Exception("Empty AccountName in TriggerOnFetchEmail");
				}
				if(accountNameText == "")
				{
				throw new Exception("Empty AccountNameText in TriggerOnFetchEmail");
				}
				if(m_EventSink != null)
				{
					// The argument order is uid, then ACCOUNT_TEXT, then ACCOUNT. A change to the
					// FetchMailEventArgs constructor must keep the text name ahead of the account
					// name.
					m_EventSink.OnFetchEmail(m_EventSink,
						new FetchMailEventArgs(
							uid,
							accountNameText,
							accountName,
							date,
							from,
							to,
							subject,
							sizeBytes,
							user,
							downloadPeriod,
							Xml));
				}
			}
			catch(Exception e)
			{
				// Only the source, stack trace and message are reported; the failing XML is not
				// attached, unlike in the worker's own catch.
				SendMWPexception(e.Source,e.StackTrace,e.Message,"");
			}
		}
		public virtual void OnFetchEmail(Object sender, FetchMailEventArgs e){}
		
		//---------------------------------------------------
		// TriggerOnDeleteEmail
		//---------------------------------------------------
		public static void TriggerOnDeleteEmail(XmlDocument Xml)
		{
			if(!m_DeleteEventEnable)
				return;
			try
			{
				// Follows the same pattern as TriggerOnFetchEmail, but with no empty-value checks,
				// so a blank UID or ACCOUNT still reaches OnDeleteEmail.
				string uid = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/UID").InnerXml);
				string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/ACCOUNT").InnerXml);
				string date = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/DATE").InnerXml);
				string from = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/FROM").InnerXml);
				string to = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/TO").InnerXml);
				string subject = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/SUBJECT").InnerXml);
				int sizeBytes = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/SIZE").InnerXml);
				string user = Xml.SelectSingleNode("EVENT/MWPDELETEMAIL/USER").InnerXml;
				if(m_EventSink != null)
				{
					// DeleteMailEventArgs takes user before sizeBytes, the reverse of the other
					// mail event args.
					m_EventSink.OnDeleteEmail(m_EventSink,
						new DeleteMailEventArgs(
							uid,
							accountName,
							date,
							from,
							to,
							subject,
							user,
							sizeBytes,
							Xml));
				}
			}
			catch(Exception e)
			{
				SendMWPexception(e.Source,e.StackTrace,e.Message,"");
			}
		}
		public virtual void OnDeleteEmail(Object sender, DeleteMailEventArgs e){}
		
		
		//---------------------------------------------------
		// TriggerOnWashedEmail
		//---------------------------------------------------
		public static void TriggerOnWashedEmail(XmlDocument Xml)
		{
			if(!m_WashEventEnable)
				return;
			try
			{
				// UID and ACCOUNT are taken as raw InnerXml without Util.FastXmlDecode, while
				// DATE, FROM, TO and SUBJECT are decoded. An escaped character in the UID
				// therefore arrives still escaped.
				string uid = Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/UID").InnerXml;
				string accountName = Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/ACCOUNT").InnerXml;
				string date = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/DATE").InnerXml);
				string from = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/FROM").InnerXml);
				string to = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/TO").InnerXml);
				string subject = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/SUBJECT").InnerXml);
				int sizeBytes = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/SIZE").InnerXml);
				string user = Xml.SelectSingleNode("EVENT/MWPWASHEDMAIL/USER").InnerXml;
				if(uid == "")
				{
					throw new Exception("Empty UID in TriggerOnWashedEmail");
				}
				if(accountName == "")
				{
					throw new Exception("Empty AccountName in TriggerOnWashedEmail");
				}
				if(m_EventSink != null)
				{
					m_EventSink.OnWashedEmail(m_EventSink,
						new WashedMailEventArgs(
							uid,
							accountName,
							date,
							from,
							to,
							subject,
							sizeBytes,
							user,
							Xml));
				}
			}
			catch(Exception e)
			{
				// Failures here are both logged and reported, with the method name as the source
				// instead of e.Source.
				API_Logger("TriggerOnWashedEmail",eLogLevel.error,e.Message,"TriggerOnWashedEmail");
				SendMWPexception("TriggerOnWashedEmail",e.StackTrace,e.Message,"");
			}
		}
		public virtual void OnWashedEmail(Object sender, WashedMailEventArgs e){}
		

		

		//---------------------------------------------------
		// TriggerOnRBL_Email
		//---------------------------------------------------
		public static void TriggerOnRBL_Email(XmlDocument Xml)
		{
			if(!m_RBLeventEnable)
				return;
			try
			{
				// Same field layout, raw UID/ACCOUNT and empty checks as TriggerOnWashedEmail,
				// read under the MWP_RBL_MAIL element.
				string uid = Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/UID").InnerXml;
				string accountName = Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/ACCOUNT").InnerXml;
				string date = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/DATE").InnerXml);
				string from = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/FROM").InnerXml);
				string to = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/TO").InnerXml);
				string subject = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/SUBJECT").InnerXml);
				int sizeBytes = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/SIZE").InnerXml);
				string user = Xml.SelectSingleNode("EVENT/MWP_RBL_MAIL/USER").InnerXml;
				if(uid == "")
				{
					throw new Exception("Empty UID in TriggerOnRBL_Email");
				}
				if(accountName == "")
				{
					throw new Exception("Empty AccountName in TriggerOnRBL_Email");
				}
				if(m_EventSink != null)
				{
					m_EventSink.OnRBL_Email(m_EventSink,
						new RBL_EventArgs(
							uid,
							accountName,
							date,
							from,
							to,
							subject,
							sizeBytes,
							user,
							Xml));
				}
			}
			catch(Exception e)
			{
				API_Logger("TriggerOnRBL_Email",eLogLevel.error,e.Message,"TriggerOnRBL_Email");
				SendMWPexception("TriggerOnRBL_Email",e.StackTrace,e.Message,"");
			}
		}
		public virtual void OnRBL_Email(Object sender, RBL_EventArgs e){}
		

		

		//---------------------------------------------------
		// TriggerOnFirstAlertEmail
		//---------------------------------------------------
		public static void TriggerOnFirstAlertEmail(XmlDocument Xml)
		{
			if(!m_FirstAlertEventEnable)
				return;
			try
			{
				// Same field layout, raw UID/ACCOUNT and empty checks as TriggerOnWashedEmail,
				// read under MWPFIRSTALERTMAIL.
				string uid = Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/UID").InnerXml;
				string accountName = Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/ACCOUNT").InnerXml;
				string date = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/DATE").InnerXml);
				string from = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/FROM").InnerXml);
				string to = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/TO").InnerXml);
				string subject = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/SUBJECT").InnerXml);
				int sizeBytes = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/SIZE").InnerXml);
				string user = Xml.SelectSingleNode("EVENT/MWPFIRSTALERTMAIL/USER").InnerXml;
				if(uid == "")
				{
					throw new Exception("Empty UID in TriggerOnFirstAlertEmail");
				}
				if(accountName == "")
				{
					throw new Exception("Empty AccountName in TriggerOnFirstAlertEmail");
				}
				if(m_EventSink != null)
				{
					m_EventSink.OnFirstAlertEmail(m_EventSink,
						new FirstAlertEventArgs(
							uid,
							accountName,
							date,
							from,
							to,
							subject,
							sizeBytes,
							user,
							Xml));
				}
			}
			catch(Exception e)
			{
				API_Logger("TriggerOnFirstAlertEmail",eLogLevel.error,e.Message,"TriggerOnFirstAlertEmail");
				SendMWPexception("TriggerOnFirstAlertEmail",e.StackTrace,e.Message,"");
			}
		}
		public virtual void OnFirstAlertEmail(Object sender, FirstAlertEventArgs e){}
		

		//---------------------------------------------------
		// TriggerOnException
		//---------------------------------------------------
		public static void TriggerOnException(XmlDocument Xml)
		{
			if(!m_ExceptionEventEnable)
				return;
			try
			{
				// Fields are taken raw with no decoding. Text that SendMWPexception escaped into
				// AID therefore reaches the handler still escaped.
				string source = Xml.SelectSingleNode("EVENT/MWPEXCEPTION/SOURCE").InnerXml;
				string aid = Xml.SelectSingleNode("EVENT/MWPEXCEPTION/AID").InnerXml;
				string message = Xml.SelectSingleNode("EVENT/MWPEXCEPTION/MESSAGE").InnerXml;
				if(m_EventSink != null)
				{
					m_EventSink.OnException(m_EventSink,
						new MWPexceptionEventArgs(
							source,
							aid,
							message,
							Xml));
				}
			}
			catch(Exception e)
			{
				// Failures are only logged, never sent through SendMWPexception. That method ends
				// by calling this one, so a report would repeat the same failure.
				API_Logger("MWPapi.TriggerOnException()",eLogLevel.info,e.Message + e.StackTrace);
			}
		}
		public virtual void OnException(Object sender, MWPexceptionEventArgs e){}


		//---------------------------------------------------
		// TriggerOnMessage
		//---------------------------------------------------
		public static void TriggerOnMessage(XmlDocument Xml)
		{
			// Checks the exception flag; there is no separate message flag.
			if(!m_ExceptionEventEnable)
				return;
			try
			{
				string source = Xml.SelectSingleNode("EVENT/MWPMESSAGE/SOURCE").InnerXml;
				string message = Xml.SelectSingleNode("EVENT/MWPMESSAGE/MESSAGE").InnerXml;
				string aid = Xml.SelectSingleNode("EVENT/MWPMESSAGE/AID").InnerXml;
				if(m_EventSink != null)
				{
					m_EventSink.OnMessage(m_EventSink,
						new MWPmessageEventArgs(
							source,
							message,
							aid,
							Xml));
				}
			}
			catch(Exception e)
			{
				// The failing document's XML is attached as AddTxt, which SendMWPexception inserts
				// as markup.
				SendMWPexception(e.Source,e.StackTrace,e.Message,Xml.OuterXml);
			}
		}
		public virtual void OnMessage(Object sender, MWPmessageEventArgs e){}
		
		
		//---------------------------------------------------
		// TriggerOnFetchDone
		//---------------------------------------------------
		public static void TriggerOnFetchDone(XmlDocument Xml)
		{
			if(!m_FetchDoneEventEnable)
				return;
			try
			{
				// All three counts must parse as Int32. A missing element or non-numeric text is
				// reported as an exception, and OnFetchDone is skipped.
				string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPFETCHDONE/ACCOUNT").InnerXml);
				int emailsInDrop = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFETCHDONE/EMAILSINDROP").InnerXml);
				int maxToFetch = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFETCHDONE/MAXTOFETCH").InnerXml);
				int emailsFetched = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPFETCHDONE/EMAILSFETCHED").InnerXml);
				if(m_EventSink != null)
				{
					m_EventSink.OnFetchDone(m_EventSink,
						new MWPfetchDoneEventArgs(
							accountName,
							emailsInDrop,
							maxToFetch,
							emailsFetched,
							Xml));
					// Logged only when a sink exists, after its handler returns.
					API_Logger("MWPevents",eLogLevel.info,"FETCH DONE");
				}
			}
			catch(Exception e)
			{
				SendMWPexception(e.Source,e.StackTrace,e.Message,"");
			}
		}
		
		//---------------------------------------------------
		// TriggerOnWashDone
		//---------------------------------------------------
		public static void TriggerOnWashDone(XmlDocument Xml)
		{
			// Gated by the fetch-done flag. MAXTOWASH and EMAILSWASHED are read into variables
			// named for fetching and passed in the same positions to MWPwashDoneEventArgs.
			if(!m_FetchDoneEventEnable)
				return;
			try
			{
				string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPWASHDONE/ACCOUNT").InnerXml);
				int emailsInDrop = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPWASHDONE/EMAILSINDROP").InnerXml);
				int maxToFetch = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPWASHDONE/MAXTOWASH").InnerXml);
				int emailsFetched = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPWASHDONE/EMAILSWASHED").InnerXml);
				if(m_EventSink != null)
				{
					m_EventSink.OnWashDone(m_EventSink,
						new MWPwashDoneEventArgs(
							accountName,
							emailsInDrop,
							maxToFetch,
							emailsFetched,
							Xml));
					API_Logger("MWPevents",eLogLevel.info,"WASH DONE");
				}
			}
			catch(Exception e)
			{
				SendMWPexception(e.Source,e.StackTrace,e.Message,"");
			}
		}
		public virtual void OnFetchDone(Object sender, MWPfetchDoneEventArgs e){}
		
		
		//---------------------------------------------------
		// TriggerOnDeleteDone
		//---------------------------------------------------
		public static void TriggerOnDeleteDone(XmlDocument Xml)
		{
			if(!m_DeleteDoneEventEnable)
				return;
			try
			{
				// Same shape as fetch done, using MAXTODELETE and EMAILSDELETED, with no log line
				// after the handler.
				string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPDELETEDONE/ACCOUNT").InnerXml);
				int emailsInDrop = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPDELETEDONE/EMAILSINDROP").InnerXml);
				int maxToDelete = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPDELETEDONE/MAXTODELETE").InnerXml);
				int emailsDeleted = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPDELETEDONE/EMAILSDELETED").InnerXml);
				if(m_EventSink != null)
				{
					m_EventSink.OnDeleteDone(m_EventSink,
						new MWPdeleteDoneEventArgs(
							accountName,
							emailsInDrop,
							maxToDelete,
							emailsDeleted,
							Xml));
				}
			}
			catch(Exception e)
			{
				SendMWPexception(e.Source,e.StackTrace,e.Message,"");
			}
		}
		public virtual void OnDeleteDone(Object sender, MWPdeleteDoneEventArgs e){}
		

		//---------------------------------------------------
		// TriggerOnNotify
		//---------------------------------------------------
		public static void TriggerOnNotify(XmlDocument Xml)
		{
			// Declared before the try so the catch can include whatever ADDMSG and AID were read
			// before the failure. Both stay "" if NOTIFYID fails to parse.
			string addMessage = "";
			string aid = "";

			if(!m_NotifyEventEnable)
				return;
			try
			{
				// The integer is cast to eNotifyEventId without a range check. An unknown number
				// therefore still reaches OnNotify as an undefined enum value.
				eNotifyEventId NotifyEventId = (eNotifyEventId)Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID").InnerXml);
				addMessage = Xml.SelectSingleNode("EVENT/MWPNOTIFY/ADDMSG").InnerXml;
				aid = Xml.SelectSingleNode("EVENT/MWPNOTIFY/AID").InnerXml;
				if(m_EventSink != null)
				{
					m_EventSink.OnNotify(m_EventSink,
						new MWPnotifyEventArgs(
							NotifyEventId,
							addMessage,
							aid,
							Xml));
				}
				// Logging happens after OnNotify and only for the IDs listed. The RBL and
				// first-alert cases log nothing, and the thread counters are changed in
				// PushEventStack, not here.
				switch(NotifyEventId)
				{
					case eNotifyEventId.eAccountFetchStart:
						API_Logger("MWPevents",eLogLevel.info,"FETCH START");
						break;
					case eNotifyEventId.eAccountFetchStop: 
						API_Logger("MWPevents",eLogLevel.info,"FETCH STOP");
						break;
					case eNotifyEventId.eAccountWashStart:
						API_Logger("MWPevents",eLogLevel.info,"WASH START");
						break;
					case eNotifyEventId.eAccountWashStop:
						API_Logger("MWPevents",eLogLevel.info,"WASH STOP");
						break;
					case eNotifyEventId.eRecycleBinActionComplete:
						API_Logger("MWPevents",eLogLevel.info,"eRecycleBinActionComplete");
						break;
					case eNotifyEventId.eUpdateCacheComplete:
						API_Logger("MWPevents",eLogLevel.info,"eUpdateCacheComplete");
						break;
					case eNotifyEventId.eAccountRBLstart:
						break;
					case eNotifyEventId.eAccountRBLstop:
						break;
					case eNotifyEventId.eAccountFirstAlertStart:
						break;
					case eNotifyEventId.eAccountFirstAlertStop:
						break;
				}
			}
			catch(Exception e)
			{
				SendMWPexception(e.Source,e.StackTrace,e.Message,addMessage + "    " + aid);
			}
		}
		public virtual void OnNotify(Object sender, MWPnotifyEventArgs e){}
		
		
		//---------------------------------------------------
		// TriggerOnSentEmail
		//---------------------------------------------------
		public static void TriggerOnSentEmail(XmlDocument Xml)
		{
			if(!m_SentMailEventEnable)
				return;

			try
			{
				// Sent mail carries no DATE, and there is no empty-UID check before OnSentEmail.
				string uid = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/UID").InnerXml);
				string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/ACCOUNT").InnerXml);
				string from = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/FROM").InnerXml);
				string to = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/TO").InnerXml);
				string subject = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/SUBJECT").InnerXml);
				int sizeBytes = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPSENTMAIL/SIZE").InnerXml);
				string user = Xml.SelectSingleNode("EVENT/MWPSENTMAIL/USER").InnerXml;
				if(m_EventSink != null)
				{
					m_EventSink.OnSentEmail(m_EventSink,
						new MWPsentMailEventArgs(
							uid,
							accountName,
							from,
							to,
							subject,
							sizeBytes,
							user,
							Xml));
				}
			}
			catch(Exception e)
			{
				SendMWPexception(e.Source,e.StackTrace,e.Message,"");
			}
		}
		public virtual void OnSentEmail(Object sender, MWPsentMailEventArgs e){}


		
		//---------------------------------------------------
		// TriggerOnSendDone
		//---------------------------------------------------
		public static void TriggerOnSendDone(XmlDocument Xml)
		{
			if(!m_SendDoneEventEnable)
				return;
			try
			{
				// MAXTOSEND and EMAILSSENT must be Int32 text, or the event becomes an exception
				// report.
				string accountName = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWPSENDDONE/ACCOUNT").InnerXml);
				int maxToSend = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPSENDDONE/MAXTOSEND").InnerXml);
				int emailsSent = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPSENDDONE/EMAILSSENT").InnerXml);
				if(m_EventSink != null)
				{
					m_EventSink.OnSendDone(m_EventSink,
						new MWPsendDoneEventArgs(
							accountName,
							maxToSend,
							emailsSent,
							Xml));
				}
			}
			catch(Exception e)
			{
				SendMWPexception(e.Source,e.StackTrace,e.Message,"");
			}
		}
		public virtual void OnSendDone(Object sender, MWPsendDoneEventArgs e){}
		
		public virtual void OnWashDone(Object sender, MWPwashDoneEventArgs e){}

		//---------------------------------------------------
		// SendMWPexception called to send  MWP 
		// exception events to the MWPapi layer.
		//---------------------------------------------------
		public static void SendMWPexception(
												string Source,
												string AID,
												string Message,
												string AddTxt)
		{
			// Builds an MWPEXCEPTION event and raises it directly through TriggerOnException on
			// the calling thread. It is never queued, so OnEvent does not see it, and it arrives
			// ahead of anything waiting in the queue.
			try
			{
				API_Logger(Source,eLogLevel.info,Message + "\t" + AddTxt);
				// .NET does not guarantee string hash codes across processes. The UID therefore
				// groups repeats of the same source and message within one run only.
				string uid = "Exception " + (Source + Message).GetHashCode();
				string xmlStr = "<EVENT>";
				xmlStr += "<NAME>MWPEXCEPTION</NAME>";
				xmlStr += "<ID>" + Message.GetHashCode() + "</ID>";
				// ToString with no format uses the current culture, so the DT text varies with the
				// machine's regional settings.
				xmlStr += "<DT>" + System.DateTime.Now.ToUniversalTime().ToString() + "</DT>";
				xmlStr += "<MWPEXCEPTION>";
				xmlStr += "<UID>" + uid + "</UID>";
				// Callers pass a stack trace as AID, so AID can hold several lines, and (under Mono) "<...>", so it is escaped.
				xmlStr += "<AID>" + System.Security.SecurityElement.Escape(AID) + "</AID>";
				// Source, Message and AddTxt are inserted as markup. A well-formed XML string
				// becomes child elements, while a stray '<' or '&' makes LoadXml throw, and then
				// only the catch's log line remains.
				xmlStr += "<SOURCE>" + Source + "</SOURCE>";
				xmlStr += "<MESSAGE>" + Message + "</MESSAGE>";
				xmlStr += "<ADDTXT>" + AddTxt + "</ADDTXT>";
				xmlStr += "</MWPEXCEPTION>";
				xmlStr += "</EVENT>";
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(xmlStr);
				// Checked here and again inside TriggerOnException. With no sink, only the initial
				// log line is written.
				if(m_EventSink != null)
				{
					TriggerOnException(xmlDoc);
				}
			}
			catch(Exception e)
			{
				// Failures are only logged, so an exception report never recurses into itself.
				API_Logger("MWPapi.SendMWPexception()",eLogLevel.error,e.Message + "\t" + AddTxt);
			}
		}
		//---------------------------------------------------
		// SendMWPmessage called to send MWP message 
		// events to the MWPapi layer.
		//---------------------------------------------------
		public static void SendMWPmessage(
												string Source,
												string AID,
												string Message,
												string AddTxt)
		{
			try
			{
				// Works like SendMWPexception, except that nothing is logged up front and AID is
				// inserted unescaped, so text containing '<' makes LoadXml throw and leaves only
				// the error log.
				string uid = "Message " + (Source + Message).GetHashCode();
				string xmlStr = "<EVENT>";
				xmlStr += "<NAME>MWPMESSAGE</NAME>";
				xmlStr += "<ID>" + Message.GetHashCode() + "</ID>";
				xmlStr += "<DT>" + System.DateTime.Now.ToUniversalTime().ToString() + "</DT>";
				xmlStr += "<MWPMESSAGE>";
				xmlStr += "<UID>" + uid + "</UID>";
				xmlStr += "<SOURCE>" + Source + "</SOURCE>";
				xmlStr += "<MESSAGE>" + Message + "</MESSAGE>";
				xmlStr += "<AID>" + AID + "</AID>";
				
				xmlStr += "<ADDTXT>" + AddTxt + "</ADDTXT>";
				xmlStr += "</MWPMESSAGE>";
				xmlStr += "</EVENT>";
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(xmlStr);
				// Delivered through TriggerOnMessage, which the exception enable flag gates.
				if(m_EventSink != null)
				{
					TriggerOnMessage(xmlDoc);
				}
			}
			catch(Exception e)
			{
				API_Logger("MWPapi.SendMWPmessage()",eLogLevel.error,e.Message + "\t" + AddTxt);
			}
		}
		//---------------------------------------------------
		// SendMWPnotfication called to send MWP 
		// notify events to the MWPapi layer.
		//---------------------------------------------------
		public static void SendMWPnotfication(eNotifyEventId NotifyEventId,string AID,string Message)
		{
			try
			{
				// The enum's integer value is written as text, the form TriggerOnNotify converts
				// back with Convert.ToInt32. For example, an ID whose value is 7 becomes
				// <NOTIFYID>7</NOTIFYID>.
				string eventIDstr = ((int)NotifyEventId).ToString();
				string uid = "Notify " + (eventIDstr + Message).GetHashCode();
				string xmlStr = "<EVENT>";
				xmlStr += "<NAME>MWPNOTIFY</NAME>";
				xmlStr += "<ID>" + Message.GetHashCode() + "</ID>";
				xmlStr += "<DT>" + System.DateTime.Now.ToUniversalTime().ToString() + "</DT>";
				xmlStr += "<MWPNOTIFY>";
				xmlStr += "<UID>" + uid + "</UID>";
				xmlStr += "<AID>" + AID + "</AID>";
				xmlStr += "<NOTIFYID>" + eventIDstr + "</NOTIFYID>";
				xmlStr += "<ADDMSG>" + Message + "</ADDMSG>";
				xmlStr += "</MWPNOTIFY>";
				xmlStr += "</EVENT>";
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(xmlStr);
				// Raised straight to TriggerOnNotify, bypassing PushEventStack and the worker.
				// Notifications sent this way touch neither the thread counters, the caching flag,
				// the watchdog path nor OnEvent.
				if(m_EventSink != null)
				{
					TriggerOnNotify(xmlDoc);
				}
			}
			catch(Exception e)
			{
				API_Logger("MWPapi.SendMWPnotfication()",eLogLevel.error,e.Message);
			}
		}
		//---------------------------------------------------
		// PurgeEvents
		//---------------------------------------------------
		static void PurgeEvents(string EventType)
		{
			try
			{
				// The queue stays locked for the whole purge, so the worker and any pushers wait
				// until it ends.
				m_EventMutex.WaitOne();
				if(EventType == "*")
				{
					m_EventStack.Clear();
				}
				else
				{
					string sxml = "";
					int cnt = 0;
					// Each pass removes at most one match and restarts the scan; the loop stops
					// once a full pass removes nothing. Example with [FETCHMAIL a, NOTIFY,
					// FETCHMAIL b] and "MWPFETCHMAIL": pass 1 removes a (count 3 to 2), pass 2
					// removes b (2 to 1), and pass 3 finds none, so the count stays 1 and the loop
					// ends. Cost grows with the square of the queue length.
					do
					{
						sxml = "";
						cnt = m_EventStack.Count;
						for(int i = 0;i < cnt;++i)
						{
							sxml = (string)m_EventStack[i];
							// A substring test on the raw XML: "<NAME>" plus the type, with no
							// closing tag, so a type that is a prefix of another name would purge
							// both. The test > 0 skips a string that begins with the marker;
							// events shaped like those built here open with <EVENT> first.
							if(sxml.IndexOf("<NAME>" + EventType) > 0)
							{
								m_EventStack.RemoveAt(i);
								break;
							}
						}
					}
					while(cnt != m_EventStack.Count);
				}
			}
			catch(Exception e)
			{
				API_Logger("MWPapi.PurgeEvents()",eLogLevel.error,e.Message);
			}
			finally
			{
				m_EventMutex.ReleaseMutex();
			}
		}
//---------------------------------------------------
		// TriggerOnRegExEmail
		//---------------------------------------------------
		public static void TriggerOnRegExEmail(XmlDocument Xml)
		{
			// Gated by the RBL flag, not by a flag of its own. Layout and checks otherwise match
			// TriggerOnWashedEmail, under MWP_REGEX_MAIL.
			if(!m_RBLeventEnable)
				return;
			try
			{
				string uid = Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/UID").InnerXml;
				string accountName = Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/ACCOUNT").InnerXml;
				string date = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/DATE").InnerXml);
				string from = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/FROM").InnerXml);
				string to = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/TO").InnerXml);
				string subject = Util.FastXmlDecode(Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/SUBJECT").InnerXml);
				int sizeBytes = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/SIZE").InnerXml);
				string user = Xml.SelectSingleNode("EVENT/MWP_REGEX_MAIL/USER").InnerXml;
				if(uid == "")
				{
					throw new Exception("Empty UID in TriggerOnRegExEmail");
				}
				if(accountName == "")
				{
					throw new Exception("Empty AccountName in TriggerOnRegExEmail");
				}
				if(m_EventSink != null)
				{
					m_EventSink.OnRegExEmail(m_EventSink,
						new RegExEventArgs(
							uid,
							accountName,
							date,
							from,
							to,
							subject,
							sizeBytes,
							user,
							Xml));
				}
			}
			catch(Exception e)
			{
				API_Logger("TriggerOnRegExEmail",eLogLevel.error,e.Message,"TriggerOnRegExEmail");
				SendMWPexception("TriggerOnRegExEmail",e.StackTrace,e.Message,"");
			}
		}
		public virtual void OnRegExEmail(Object sender, RegExEventArgs e){}
		
		public static void TriggerOnEvent(XmlDocument Xml)
		{
			// There is no enable flag, so OnEvent is raised for every dispatched event. Handler
			// failures are only logged, not turned into exception events.
			try
			{
				if(m_EventSink != null)
				{
					m_EventSink.OnEvent(m_EventSink,Xml);
				}
			}
			catch(Exception e)
			{
				API_Logger("MWPapi.TriggerOnEvent() Exception",eLogLevel.error,e.Message);
			}
		}
		//------------------------------------------------------------
		public virtual void OnEvent(Object sender,XmlDocument doc){}

		//---------------------------------------------------
		// TriggerOnDatabaseUpgrade
		//---------------------------------------------------
		public static void TriggerOnDatabaseUpgrade(XmlDocument Xml)
		{
			// Has no enable flag and is reached only for eDatabaseUpdateStatus notifies. Failures
			// are only logged, and the dispatch still raises OnNotify for the same event
			// afterwards.
			try
			{
				int NotifyEventId = Convert.ToInt32(Xml.SelectSingleNode("EVENT/MWPNOTIFY/NOTIFYID").InnerXml);
				string addMessage = Xml.SelectSingleNode("EVENT/MWPNOTIFY/ADDMSG").InnerXml;
				string aid = Xml.SelectSingleNode("EVENT/MWPNOTIFY/AID").InnerXml;
				if(m_EventSink != null)
				{
					// ADDMSG and AID are passed as raw InnerXml, with AID going to ActionID and
					// ADDMSG to Message.
					m_EventSink.OnDatabaseUpgradeEvent(
							m_EventSink,
							Xml,
							aid,
							addMessage
							);
				}
			}
			catch(Exception e)
			{
				API_Logger("MWPapi.TriggerOnDatabaseUpgrade()",eLogLevel.error,e.Message + e.StackTrace);
			}
		}
		public virtual void OnDatabaseUpgradeEvent(Object sender,XmlDocument doc,string ActionID, string Message){}
		
	}
}	
