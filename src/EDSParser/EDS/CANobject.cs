using System;
using System.Collections.Generic;

namespace EDSParser.EDS
{
    /// <summary>
    /// Represents an object of CANopen object dictionary including reference to transmitted channels if the node is a slave.
    /// </summary>
    internal class CANobject : AttributesOwner
    {
        private uint index;
        private uint subIndex;
        private List<string> includedInChannels;

        /// <summary>
        /// Initializes a new instance of the <see cref="CANobject" /> class.
        /// </summary>
        /// <param name="index">The index number.</param>
        /// <param name="subIndex">Sub-index number.</param>
        public CANobject(uint index, uint subIndex)
        {
            this.index = index;
            this.subIndex = subIndex;
            includedInChannels = new List<string>();
        }
        /// <summary>
        /// Gets the index.
        /// </summary>
        /// <value>The index.</value>
        public uint Index
        {
            get { return index; }
        }

        /// <summary>
        /// Gets the sub index.
        /// </summary>
        /// <value>The sub index.</value>
        public uint SubIndex
        {
            get { return subIndex; }
        }
        
        /// <summary>
        /// Links this object to a process channel id. The same id may be passed several times.
        /// </summary>
        public void AddLinkedProcessChannel(string processChannelId)
        {
            // Repeated ids are ignored, so each channel appears once. The check scans the list
            // linearly.
            if (!includedInChannels.Contains(processChannelId))
            {
                includedInChannels.Add(processChannelId);
            }
        }

        /// <summary>
        /// Gets the linked process channels.
        /// </summary>
        /// <returns></returns>
        public List<string> GetLinkedProcessChannels()
        {
            // Returns the internal list itself, not a copy, so changes made by the caller alter
            // this object's channel links.
            return includedInChannels;
        }
    }
}
