using System;
using System.Collections.Generic;

namespace EDSParser.EDS
{
    /// <summary>
    /// Represents a CAN index, ie. the set of objects with the same index number and with a different subIndex.
    /// </summary>
    class CANIndex : CANobject
    {
        /// <summary>
        /// Kept sorted so enumeration yields entries in ascending sub-index order.
        /// </summary>
        private readonly SortedDictionary<uint, CANobject> subIndexes;
        private uint index;

        /// <summary>
        /// Initializes a new instance of the <see cref="CANIndex" /> class.
        /// </summary>
        /// <param name="index">The index number.</param>
        public CANIndex(uint index) : base(index, 0)
        {
            // The base constructor gets sub-index 0, so the index object itself reports SubIndex
            // 0.
            this.index = index;
            subIndexes = new SortedDictionary<uint, CANobject>();
        }

        /// <summary>
        /// Gets the specified sub index object.
        /// </summary>
        /// <param name="subIndex">Index of the sub.</param>
        /// <returns></returns>
        public CANobject GetCANobject(uint subIndex)
        {
            CANobject canObject;
            // Sub-index 0 falls back to this index object when no explicit sub-index 0 entry was
            // added. Any other missing sub-index throws KeyNotFoundException from the dictionary
            // indexer.
            if (subIndex == 0 && !subIndexes.ContainsKey(subIndex))
            {
                canObject = this;
            }
            else
            {
                canObject = subIndexes[subIndex];
            }
            return canObject;
        }

        /// <summary>
        /// Adds the CAN object to CAN index list of objects.
        /// </summary>
        /// <param name="canObject">The CAN object.</param>
        public void AddCANobject(CANobject canObject)
        {
            // Throws ArgumentException if an object with the same sub-index is already stored.
            subIndexes.Add(canObject.SubIndex, canObject);
        }

        /// <summary>
        /// Gets an enumerator for objects of this index.
        /// </summary>
        /// <returns>SortedDictionary[CANobject] enumerator.</returns>
        public SortedDictionary<uint, CANobject>.Enumerator GetEnumerator()
        {
            return subIndexes.GetEnumerator();
        }

    }
}
