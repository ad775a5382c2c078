/*
 * Wraps one OPC DA server connection and the subscriptions kept for numbered programs. The
 * constructor connects at once and turns any failure into ConnectFailedException. Subscribe then
 * stores one subscription per program ID, and AddItems, ReplaceItems, RemoveItems, Execute and
 * DestroyProgram look that subscription up by ID; ExecuteOneShot instead reads directly from the
 * server. GetItems turns prefixed tag names into OPC items for all of these paths. The static
 * GetIONException overloads translate OPC result codes and quality bits into IONExceptionType
 * values, and TerminateSession, also run by the finalizer, disconnects and disposes the server.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using OpcCom;
using Factory = OpcCom.Factory;
using Server = Opc.Da.Server;
using Opc;
using Opc.Da;
using ValreNex.ION.IONDefinitions;
using ValreNex.ION.Translator;
using ValreNex.ION.Types;
using ValreNex.OpcImport.DA.Config;
using System.Net;

namespace ValreNex.OpcImport.DA
{     
	internal sealed class OpcClient
	{
		/// <summary>
		/// Created in Connect and used for the rest of the client's life for creating subscriptions
		/// and for one-shot reads.
		/// </summary>
		private Server mOpcServer;
		/// <summary>
		/// Maps a program ID (boxed int) to its Subscription; the value is null when Subscribe was
		/// given no tags.
		/// </summary>
		private Hashtable mSubscriptions = new Hashtable();
		
		/// <summary>
		/// Connect either returns or throws; an exception from the OPC library becomes the inner
		/// exception of ConnectFailedException, and a false result throws one without an inner
		/// exception.
		/// </summary>
		internal OpcClient(string url)
		{
			bool result = false;

			try
			{
				result = Connect(url);
			}
			catch(Exception opcLibraryException)
			{
				throw new ConnectFailedException(opcLibraryException);
			}

			if(!result)
			{
				throw new ConnectFailedException();
			}
		}

		/// <summary>
		/// Runs TerminateSession when the object is finalized, so the server is disconnected and
		/// disposed at collection time as well.
		/// </summary>
		~OpcClient()
		{
			TerminateSession();
		}

		/// <summary>
		/// Returns InvalidProgramID only when the ID has no entry; an entry holding null, from a
		/// tagless Subscribe, still gives Success and is removed. The subscription is disposed
		/// before its entry is dropped.
		/// </summary>
		internal ProgramResultCode DestroyProgram(int programID)
		{
			ProgramResultCode result = ProgramResultCode.InvalidProgramID;

			if(mSubscriptions.ContainsKey(programID))
			{
				result = ProgramResultCode.Success;
				Subscription programSubscription = (Subscription) mSubscriptions[programID];					
				programSubscription?.Dispose();
				mSubscriptions.Remove(programID);
			}

			return result;
		}

		/// <summary>
		/// Disconnect is attempted only while connected, and the finally block disposes the server
		/// even if Disconnect throws; mOpcServer keeps its reference afterwards.
		/// </summary>
		internal void TerminateSession()
		{
			if(mOpcServer != null)
			{
				try 
				{
					if(mOpcServer.IsConnected)
					{
						mOpcServer.Disconnect();
					}
				}
				finally 
				{
					mOpcServer.Dispose();
				}
			}
		}

		/// <summary>
		/// Builds the server from the URL with the COM factory, assigns it to mOpcServer before
		/// connecting, and connects with no credentials and no proxy. It returns true on success;
		/// every failure leaves as an exception, which the constructor wraps.
		/// </summary>
		private bool Connect(string url)
		{
			bool result = true;

			URL serverUrl = new URL(url);
			mOpcServer = new Server(new Factory(), serverUrl);

			NetworkCredential credentials = null;
			WebProxy proxy = null;
			try 
			{
				mOpcServer.Connect(new ConnectData(credentials, proxy));
			}
			catch (AlreadyConnectedException e)
			{
				throw e;
			}
			catch
			{
				result = false; 
				throw;
			}
			return result;
		}

		/// <summary>
		/// Creates one Item per tag in enumeration order; each tag must be a string or the foreach
		/// cast throws. With fromCache the item is made active and MaxAge is set to -1 and marked
		/// specified. The ClientHandle is the full prefixed name, e.g. prefix "Dev1." and tag
		/// "Temp" give name and handle "Dev1.Temp".
		/// </summary>
		private Item [] GetItems(ICollection tags, string namePrefix, bool fromCache)
		{
			Item [] items = new Item[tags.Count];
			int i = 0;
			foreach(string tag in tags)
			{
				string itemName = PrependPrefix(namePrefix, tag);
				items[i] = new Item(new ItemIdentifier(itemName));

				if(fromCache)
				{
					items[i].Active = true;
					items[i].MaxAgeSpecified = true;
					items[i].MaxAge = -1;
				}

				items[i].ClientHandle = items[i].ItemName;
				i++;
			}

			return items;
		}

		/// <summary>
		/// A null or empty prefix, or a null value, returns the value unchanged, so null stays
		/// null; otherwise the prefix comes first, e.g. "A." and "B" give "A.B".
		/// </summary>
		private string PrependPrefix(string prefix, string val)
		{
			if(prefix == null || prefix.Length == 0 || val == null)
			{
				return val;
			}
				
			StringBuilder name = new StringBuilder(prefix, prefix.Length + val.Length);
			name.Append(val);
			return name.ToString();
		}
		
		/// <summary>
		/// Sorts the result's numeric code into one ExceptionCode group; a code not listed in any
		/// case keeps the initial UnspecifiedError, as the last group does explicitly. The returned
		/// exception has no message.
		/// </summary>
		internal static IONExceptionType GetIONException(ResultID resultID)
		{
			ExceptionCode exception = ExceptionCode.UnspecifiedError;
			switch(resultID.Code)
			{
				case -2147467259:
				case -2147024809:
				case -1073479679:
				case -1073479672:
				case -1073479671:
				case -1073479669:
				case -1073479668:
				case -1073479664:
				case -1073479165:
				{
					exception = ExceptionCode.DataUncertain;
					break;
				}
				case -2147467262:
				{
					exception = ExceptionCode.AccessViolation;
					break;
				}
				case -1073479673:
				{
					exception = ExceptionCode.SiteFailure;
					break;
				}
				case -1073479676:
				case -1073479674:
				case -1073478650:
				{
					exception = ExceptionCode.NoSupport;
					break;
				}
				case -2147352571:
				case -2147352566:
				{
					exception = ExceptionCode.InvalidArgument;
					break;
				}
				case -1073479670:
				case -1073479663:
				{
					exception = ExceptionCode.ObjectNotFound;
					break;
				}
				case -2147467261:
				case -2147024882:
				case -1073479675:
				case -1073478656:
				case -1073478655:
				case -1073478654:
				case -1073478653:
				case -1073478651:
				{
					exception = ExceptionCode.UnspecifiedError;
					break;
				}
			}

			return new IONExceptionType((int) exception, 0, null);
		}

		/// <summary>
		/// Looks the quality bits up in sQualityExceptionMap. Good states stored with null, and
		/// bits absent from the map, fail the type test and yield a new UnspecifiedError. Mapped
		/// bad and uncertain states return the one shared instance stored in the map.
		/// </summary>
		internal static IONExceptionType GetIONException(Quality quality)
		{
			object exception = sQualityExceptionMap[quality.QualityBits];
			if (!(exception is IONExceptionType))
			{
				return new IONExceptionType((int)ExceptionCode.UnspecifiedError, 0, null);
			}
			
			return (IONExceptionType) exception;
		}

		/// <summary>
		/// Returns false without calling the server when tags are null or empty, or when the
		/// program has no subscription (unknown ID or null entry); results then stay null.
		/// </summary>
		internal bool AddItems(int programID, string namePrefix, ICollection tags, out ItemResult[] results)
		{
			bool result = false;
			results = null;

			if(tags != null && tags.Count > 0)
			{
				Subscription opcSubscription = (Subscription) mSubscriptions[programID];
				if(opcSubscription != null)
				{
					Item [] items = GetItems(tags, namePrefix, /* fromCache = */ true);
					results = opcSubscription.AddItems(items);
					result = true;
				}
			}

			return result;
		}

		/// <summary>
		/// Re-adds every item of the program's subscription under a new prefix: the old prefix is
		/// stripped from each item name to recover the tag, then GetItems applies the new one, e.g.
		/// "Old.T1" with "Old." and "New." becomes "New.T1". An empty subscription returns true
		/// with tags and results null; a missing program returns false.
		/// </summary>
		internal bool ReplaceItems(int programID, string oldItemNamePrefix, string newItemNamePrefix, out ICollection tags, out ItemResult[] results)
		{
			bool result = false;
			tags = null;
			results = null;

			Subscription opcSubscription = (Subscription) mSubscriptions[programID];
			if(opcSubscription != null)
			{
				Item[] items = opcSubscription.Items;
				if(items.Length != 0)
				{
					// remove all items from subscription:
					opcSubscription.RemoveItems(items);

					// get list of tags:
					StringCollection tagList = new StringCollection();
					foreach(Item item in items)
					{
						tagList.Add(XLProgram.RemovePrefix(item.ItemName, oldItemNamePrefix));
					}

					tags = tagList;

					// create new items
					items = GetItems(tags, newItemNamePrefix, /* fromCache = */ true);
					// The old items were already removed above, so if AddItems throws here the
					// exception reaches the caller with the subscription left without them.
					results = opcSubscription.AddItems(items);
				}

				result = true;
			}

			return result;
		}

		internal bool RemoveItems(int programID, string namePrefix, ICollection tags)
		{
			return this.RemoveItems(programID, namePrefix, tags, /* all = */ false);
		}

		internal bool RemoveAllItems(int programID)
		{
			return this.RemoveItems(programID, null, null, /* all = */ true);
		}

		/// <summary>
		/// With all set, prefix and tags are ignored and the subscription's current items are
		/// removed; otherwise new Item objects are built from prefix and tags the same way AddItems
		/// builds them. Returns false when tags are empty (unless all) or the program has no
		/// subscription.
		/// </summary>
		private bool RemoveItems(int programID, string namePrefix, ICollection tags, bool all)
		{
			bool result = false;

			if(all || tags != null && tags.Count > 0)
			{
				Subscription opcSubscription = (Subscription) mSubscriptions[programID];
				if(opcSubscription != null)
				{
					Item[] items = all ? opcSubscription.Items : GetItems(tags, namePrefix, /* fromCache = */ true);
					opcSubscription.RemoveItems(items);

					result = true;
				}
			}

			return result;
		}

		internal ProgramResultCode Subscribe(int programID, ICollection tags, string namePrefix, int updateRateMS, out ItemResult[] results)
		{
			ProgramResultCode result = ProgramResultCode.Success;			
			results = null;

			Subscription opcSubscription = null;
			// Null or empty tags still succeed and store a null entry for the program. Later calls
			// then treat the program as missing, except DestroyProgram, which drops the entry.
			if(tags != null && tags.Count != 0)
			{
				// The subscription is created inactive, filled with items, and only then switched
				// on through ModifyState with the Active mask, so it becomes active only after its
				// items exist.
				SubscriptionState opcSubscriptionState = new SubscriptionState();
				opcSubscriptionState.Active = false;
				opcSubscription = (Subscription) mOpcServer.CreateSubscription(opcSubscriptionState);

				// A null subscription from the server gives SiteNotFound, and no entry is stored
				// for the program.
				if(opcSubscription == null)
				{
					result = ProgramResultCode.SiteNotFound;
				}
				else
				{
					try
					{
						Item[] items = GetItems(tags, namePrefix, /* fromCache = */ true);
						results = opcSubscription.AddItems(items);

						opcSubscriptionState.Active = true;
						opcSubscription.ModifyState((int)StateMask.Active, opcSubscriptionState);
					}
					catch
					{
						opcSubscription.Dispose();
						result = ProgramResultCode.AssertGeneralFailure;
					}
				}
			}
			
			// A duplicate program ID throws from Hashtable.Add here. On failure nothing is stored,
			// and a subscription whose items failed to be added is disposed.
			if(result == ProgramResultCode.Success)
			{
				mSubscriptions.Add(programID, opcSubscription);
			}

			return result;
		}

		/// <summary>
		/// Reads all items currently in the program's subscription. An unknown ID or a null entry
		/// gives InvalidProgramID, a null read result gives AssertGeneralFailure, and exceptions
		/// from Read reach the caller.
		/// </summary>
		internal ProgramResultCode Execute(int programID, out ItemValueResult[] results)
		{
			ProgramResultCode result = ProgramResultCode.Success;
			results = null;

			Subscription opcSubscription = (Subscription) mSubscriptions[programID];
			if(opcSubscription == null)
			{
				result = ProgramResultCode.InvalidProgramID;
			}
			else
			{
				results = opcSubscription.Read(opcSubscription.Items);
				if(results == null)
				{
					result = ProgramResultCode.AssertGeneralFailure;
				}
			}
				
			return result;
		}

		/// <summary>
		/// Reads the prefixed tags straight from the server with non-cache items, without any
		/// subscription. Null or empty tags return Success with results null. Three exception types
		/// become result codes; any other exception propagates.
		/// </summary>
		internal ProgramResultCode ExecuteOneShot(ICollection tags, string namePrefix, out ItemValueResult[] results)
		{
			ProgramResultCode result = ProgramResultCode.Success;

			results = null;

			if(tags != null && tags.Count > 0)
			{
				// create OPC items:
				Item[] items = GetItems(tags, namePrefix, /* fromCache = */ false);

					// finally, read item(s):
					try
					{
						results = mOpcServer.Read(items);
					}
					catch(NotConnectedException)
					{
						result = ProgramResultCode.SiteNotFound;
					}
					catch(ArgumentNullException)
					{
						result = ProgramResultCode.ErrorBadImplementation;						
					}
					catch(ResultIDException e)
					{
						// The result ID carried by the exception decides the code through
						// MapOpcResultID.
						result = MapOpcResultID(e.Result);
					}
			}

			return result;
		}

		/// <summary>
		/// E_TIMEDOUT is tested first by equality and gives ErrorTimeout. Among the numeric codes,
		/// the first five cases give Success, one gives AssertGeneralFailure, and every other code,
		/// listed or not, gives ErrorBadImplementation.
		/// </summary>
		private ProgramResultCode MapOpcResultID(ResultID opcResultID)
		{
			ProgramResultCode result;

			if(opcResultID == ResultID.E_TIMEDOUT)
			{
				result = ProgramResultCode.ErrorTimeout;
			}
			else
			{		
				switch(opcResultID.Code)
				{
					case 0:
					case 1:
					case 262157:
					case 262158:
					case 263172:
						result = ProgramResultCode.Success;
						break;

					case -2147467259:
						result = ProgramResultCode.AssertGeneralFailure;
						break;

					case -2147024882:
					case -1073479679:
					case -1073479676:
					case -1073479669:
					case -1073479165:
					case -1073478653:
					default:
						result = ProgramResultCode.ErrorBadImplementation;
						break;
				}
			}
			
			return result;
		}

		/// <summary>
		/// Keyed by qualityBits values; filled once by the static constructor and afterwards only
		/// read by GetIONException.
		/// </summary>
		private static IDictionary sQualityExceptionMap;
		static OpcClient()
		{
			// initialize the _NO_ERROR quality bits
			sQualityExceptionMap = new Hashtable();
			// Good states map to null, which GetIONException turns into UnspecifiedError because
			// null is not an IONExceptionType.
			sQualityExceptionMap.Add(qualityBits.good, null);
			sQualityExceptionMap.Add(qualityBits.goodLocalOverride, null);
			// initialize the _BAD quality bits
			sQualityExceptionMap.Add(qualityBits.bad, new IONExceptionType((int)ExceptionCode.SiteFailure, 0, null));
			// Every bad state maps to SiteFailure and every uncertain state to DataUncertain; the
			// text argument only varies the message, which is null for the plain states.
			sQualityExceptionMap.Add(qualityBits.badConfigurationError, new IONExceptionType((int)ExceptionCode.SiteFailure, 0, "Configuration Error"));
			sQualityExceptionMap.Add(qualityBits.badNotConnected, new IONExceptionType((int)ExceptionCode.SiteFailure, 0, "Not Connected"));
			sQualityExceptionMap.Add(qualityBits.badDeviceFailure, new IONExceptionType((int)ExceptionCode.SiteFailure, 0, "Device Failure"));
			sQualityExceptionMap.Add(qualityBits.badSensorFailure, new IONExceptionType((int)ExceptionCode.SiteFailure, 0, "Sensor Failure"));
			sQualityExceptionMap.Add(qualityBits.badLastKnownValue, new IONExceptionType((int)ExceptionCode.SiteFailure, 0, null));
			sQualityExceptionMap.Add(qualityBits.badCommFailure, new IONExceptionType((int)ExceptionCode.SiteFailure, 0, "CommFailure"));
			sQualityExceptionMap.Add(qualityBits.badOutOfService, new IONExceptionType((int)ExceptionCode.SiteFailure, 0, "Out Of Service"));
			sQualityExceptionMap.Add(qualityBits.badWaitingForInitialData, new IONExceptionType((int)ExceptionCode.SiteFailure, 0, "Waiting For Initial Data"));
			// initialize the _UNCERTAIN quality bits
			sQualityExceptionMap.Add(qualityBits.uncertain, new IONExceptionType((int)ExceptionCode.DataUncertain, 0, null));
			sQualityExceptionMap.Add(qualityBits.uncertainLastUsableValue, new IONExceptionType((int)ExceptionCode.DataUncertain, 0, null));
			sQualityExceptionMap.Add(qualityBits.uncertainSensorNotAccurate, new IONExceptionType((int)ExceptionCode.DataUncertain, 0, "Sensor Not Accurate"));
			sQualityExceptionMap.Add(qualityBits.uncertainEUExceeded, new IONExceptionType((int)ExceptionCode.DataUncertain, 0, "EU Exceeded"));
			sQualityExceptionMap.Add(qualityBits.uncertainSubNormal, new IONExceptionType((int)ExceptionCode.DataUncertain, 0, "Subnormal"));			
		}
	}
}
