using System;
using System.Collections;
using System.Collections.Generic;
using Jigfdt.Fdt100;

namespace TechnologicalKernel.Communication
{
	/// <summary>
	/// Basic implementation of the IFdtChannelCollection interface.
	/// </summary>
	internal class ChannelCollection : IFdtChannelCollection, IEnumerable
	{
		#region Data
		/// <summary>
		/// Set of channels the collection is composed of.
		/// </summary>
		private readonly IDictionary<String, IFdtChannel> channels;
		#endregion




		#region Interface
		/// <summary>
		/// Constructor
		/// </summary>
		public ChannelCollection()
		{
			this.channels = new Dictionary<String, IFdtChannel>();
		}
		#endregion




		#region IFdtChannelCollection Membres
		/// <summary>
		/// Number of channels in the collection.
		/// </summary>
		int IFdtChannelCollection.Count
		{
			get
			{
				return channels.Count;
			}
		}

		/// <summary>
		/// Get an IEnumerator onto the collection.
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator()
		{
			// The cast selects the generic enumerator over Values, so enumeration yields
			// IFdtChannel objects rather than key/value pairs.
			return ((IEnumerable<IFdtChannel>)channels.Values).GetEnumerator();
		}

		/// <summary>
		/// Get a specific element of the collection.
		/// </summary>
		/// <param name="pvarIndex">The index of the element to get.</param>
		/// <returns>The requested element or null.</returns>
		public IFdtChannel get_Item(ref object pvarIndex)
		{
			IFdtChannel res = null;

			if(pvarIndex is String)
			{
				String key = pvarIndex.ToString();

				if(channels.ContainsKey(key))
				{
					res = channels[key];
				}
			}
			else if(pvarIndex is Int32)
			{
				// Integer indexes are 1-based, so 1 returns the first entry in the dictionary's
				// enumeration order. Zero, negative or too large values return null. Unknown
				// string keys and keys of any other type also return null.
				int index = (int)pvarIndex;
				index --;
				int i = 0;
				foreach(KeyValuePair<String, IFdtChannel> channel in channels)
				{
					if(i == index)
					{
						res = channel.Value;
						break;
					}
					i++;
				}
			}

			return res;
		}
		#endregion


		#region Public Methods
		/// <summary>
		/// Add a bunch of channels to the collection.
		/// </summary>
		/// <param name="channels">Set of channels that have to be added to the collection.</param>
		public void AddRange(IDictionary<String, IFdtChannel> channels)
		{
			// A key already present makes Add throw ArgumentException, and the channels added
			// before it stay in the collection.
			foreach(KeyValuePair<String, IFdtChannel> item in channels)
			{
				this.channels.Add(item.Key, item.Value);
			}
		}


		/// <summary>
		/// Add a channel to the collection
		/// </summary>
		/// <param name="channelPath">key to the channel</param>
		/// <param name="channel">channel to store</param>
		public void Add(String channelPath, IFdtChannel channel)
		{
			channels.Add(channelPath, channel);
		}
		#endregion
	}
}
