// Stand-in for the OPC .NET API's Data Access types (namespaces Opc.Da and OpcCom) and for an OPC DA
// server: the server at opcda://localhost/NAME serves the items of the text file NAME.txt in the folder
// OPC_SERVERS_DIR, a line per item: name, value (number or text) and optionally a qualityBits name.
// Once the file is gone, reads and Disconnect throw.
using System;
using System.Collections;
using System.IO;
using Opc;
using ValreNex.OpcImport.Stubs;

namespace OpcCom
{
	/// <summary>
	/// Makes the connection to a server; the stand-in server needs nothing from it.
	/// </summary>
	public class Factory
	{
	}
}

namespace Opc.Da
{
	/// <summary>
	/// OPC DA quality bits.
	/// </summary>
	public enum qualityBits
	{
		bad = 0x00,
		badConfigurationError = 0x04,
		badNotConnected = 0x08,
		badDeviceFailure = 0x0C,
		badSensorFailure = 0x10,
		badLastKnownValue = 0x14,
		badCommFailure = 0x18,
		badOutOfService = 0x1C,
		badWaitingForInitialData = 0x20,
		uncertain = 0x40,
		uncertainLastUsableValue = 0x44,
		uncertainSensorNotAccurate = 0x50,
		uncertainEUExceeded = 0x54,
		uncertainSubNormal = 0x58,
		good = 0xC0,
		goodLocalOverride = 0xD8
	}

	/// <summary>
	/// The quality of an item's value.
	/// </summary>
	public struct Quality
	{
		public Quality(qualityBits qualityBits)
		{
			mQualityBits = qualityBits;
		}

		public qualityBits QualityBits { get { return mQualityBits; } }

		/// <summary>
		/// True for the good states.
		/// </summary>
		public bool IsGood()
		{
			return ((int)mQualityBits & (int)qualityBits.good) == (int)qualityBits.good;
		}

		private qualityBits mQualityBits;
	}

	/// <summary>
	/// An item to add to a subscription or to read.
	/// </summary>
	public class Item : ItemIdentifier
	{
		public Item(ItemIdentifier itemID) : base(itemID.ItemName)
		{
		}

		public bool Active { get { return mActive; } set { mActive = value; } }
		public int MaxAge { get { return mMaxAge; } set { mMaxAge = value; } }
		public bool MaxAgeSpecified { get { return mMaxAgeSpecified; } set { mMaxAgeSpecified = value; } }
		public object ClientHandle { get { return mClientHandle; } set { mClientHandle = value; } }

		private bool mActive;
		private int mMaxAge;
		private bool mMaxAgeSpecified;
		private object mClientHandle;
	}

	/// <summary>
	/// The result of adding an item.
	/// </summary>
	public class ItemResult : ItemIdentifier
	{
		public ItemResult(string itemName, ResultID resultID) : base(itemName)
		{
			mResultID = resultID;
		}

		public ResultID ResultID { get { return mResultID; } }

		private ResultID mResultID;
	}

	/// <summary>
	/// The result of reading an item: its value, quality and time when the read succeeded.
	/// </summary>
	public class ItemValueResult : ItemResult
	{
		public ItemValueResult(string itemName, ResultID resultID) : base(itemName, resultID)
		{
		}

		public object Value { get { return mValue; } set { mValue = value; } }
		public Quality Quality { get { return mQuality; } set { mQuality = value; } }
		public bool QualitySpecified { get { return mQualitySpecified; } set { mQualitySpecified = value; } }
		public DateTime Timestamp { get { return mTimestamp; } set { mTimestamp = value; } }
		public bool TimestampSpecified { get { return mTimestampSpecified; } set { mTimestampSpecified = value; } }

		private object mValue;
		private Quality mQuality;
		private bool mQualitySpecified;
		private DateTime mTimestamp;
		private bool mTimestampSpecified;
	}

	/// <summary>
	/// Which parts of a subscription state to change.
	/// </summary>
	public enum StateMask
	{
		Active = 0x04
	}

	/// <summary>
	/// The state of a subscription.
	/// </summary>
	public class SubscriptionState
	{
		public bool Active { get { return mActive; } set { mActive = value; } }

		private bool mActive;
	}

	/// <summary>
	/// A group of items on a server, read together.
	/// </summary>
	public class Subscription : IDisposable
	{
		internal Subscription(Server server, SubscriptionState state)
		{
			mServer = server;
			mActive = state.Active;
		}

		public Item[] Items
		{
			get
			{
				return (Item[])mItems.ToArray(typeof(Item));
			}
		}

		/// <summary>
		/// Adds the items that the server knows; the others get an unknown item result and are
		/// left out.
		/// </summary>
		public ItemResult[] AddItems(Item[] items)
		{
			DateTime time;
			Hashtable known = mServer.ReadItems(out time);
			ItemResult[] results = new ItemResult[items.Length];
			for (int i = 0; i < items.Length; i++)
			{
				if (known.Contains(items[i].ItemName))
				{
					mItems.Add(items[i]);
					results[i] = new ItemResult(items[i].ItemName, ResultID.S_OK);
				}
				else
				{
					results[i] = new ItemResult(items[i].ItemName, Server.cUnknownItemID);
				}
			}
			return results;
		}

		/// <summary>
		/// Removes the items of the same names.
		/// </summary>
		public void RemoveItems(ItemIdentifier[] items)
		{
			foreach (ItemIdentifier item in items)
			{
				for (int i = mItems.Count - 1; i >= 0; i--)
				{
					if (((Item)mItems[i]).ItemName == item.ItemName)
					{
						mItems.RemoveAt(i);
					}
				}
			}
		}

		public void ModifyState(int masks, SubscriptionState state)
		{
			if ((masks & (int)StateMask.Active) != 0)
			{
				mActive = state.Active;
			}
		}

		public ItemValueResult[] Read(Item[] items)
		{
			if (!mActive)
			{
				throw new ResultIDException(new ResultID(unchecked((int)0x80004005)));
			}
			return mServer.Read(items);
		}

		public void Dispose()
		{
			mItems.Clear();
		}

		private Server mServer;
		private bool mActive;
		private ArrayList mItems = new ArrayList();
	}

	/// <summary>
	/// A connection to the OPC DA server named by the URL's path.
	/// </summary>
	public class Server : IDisposable
	{
		/// <summary>
		/// The result of an item the server does not know.
		/// </summary>
		internal static readonly ResultID cUnknownItemID = new ResultID(unchecked((int)0xC0040007));

		public Server(OpcCom.Factory factory, URL url)
		{
			mUrl = url;
		}

		public string Name
		{
			get
			{
				return mUrl.Path;
			}
		}

		public bool IsConnected
		{
			get
			{
				return mConnected;
			}
		}

		/// <summary>
		/// Connects to a server on this host whose item file exists.
		/// </summary>
		public void Connect(ConnectData connectData)
		{
			if (mConnected)
			{
				throw new AlreadyConnectedException();
			}
			if (mUrl.HostName != "localhost" || !File.Exists(ItemFilename))
			{
				throw new ConnectFailedException();
			}
			mConnected = true;
		}

		/// <summary>
		/// Throws once the server is gone (its item file removed), as a server that went away does.
		/// </summary>
		public void Disconnect()
		{
			if (!mConnected)
			{
				throw new NotConnectedException();
			}
			if (!File.Exists(ItemFilename))
			{
				throw new ResultIDException(new ResultID(unchecked((int)0x80004005)));
			}
			mConnected = false;
		}

		/// <summary>
		/// May run more than once; it never throws.
		/// </summary>
		public void Dispose()
		{
			mConnected = false;
		}

		public Subscription CreateSubscription(SubscriptionState state)
		{
			if (!mConnected)
			{
				throw new NotConnectedException();
			}
			return new Subscription(this, state);
		}

		/// <summary>
		/// Reads the items afresh from the item file: value, quality and the file's write time.
		/// </summary>
		public ItemValueResult[] Read(Item[] items)
		{
			if (!mConnected)
			{
				throw new NotConnectedException();
			}
			if (items == null)
			{
				throw new ArgumentNullException("items");
			}

			DateTime time;
			Hashtable known = ReadItems(out time);
			ItemValueResult[] results = new ItemValueResult[items.Length];
			for (int i = 0; i < items.Length; i++)
			{
				string[] fields = (string[])known[items[i].ItemName];
				if (fields == null)
				{
					results[i] = new ItemValueResult(items[i].ItemName, cUnknownItemID);
				}
				else
				{
					results[i] = new ItemValueResult(items[i].ItemName, ResultID.S_OK);
					results[i].Value = TextValue.Parse(fields[1]);
					results[i].Quality = new Quality(fields.Length > 2 ? Enum.Parse<qualityBits>(fields[2]) : qualityBits.good);
					results[i].QualitySpecified = true;
					results[i].Timestamp = time;
					results[i].TimestampSpecified = true;
				}
			}
			return results;
		}

		/// <summary>
		/// The item file's lines by item name; throws when the file is gone.
		/// </summary>
		internal Hashtable ReadItems(out DateTime time)
		{
			Hashtable items = new Hashtable();
			foreach (string line in File.ReadAllLines(ItemFilename))
			{
				string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (fields.Length >= 2)
				{
					items[fields[0]] = fields;
				}
			}
			time = File.GetLastWriteTime(ItemFilename);
			return items;
		}

		private string ItemFilename
		{
			get
			{
				return System.IO.Path.Combine(Environment.GetEnvironmentVariable("OPC_SERVERS_DIR"), Name + ".txt");
			}
		}

		private URL mUrl;
		private bool mConnected;
	}
}
