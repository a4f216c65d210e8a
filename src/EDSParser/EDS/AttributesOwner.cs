using System;
using System.Collections.Generic;

namespace EDSParser.EDS
{
    /// <summary>
    /// Represents an object containing attributes.
    /// </summary>
    internal class AttributesOwner
    {
        /// <summary>
        /// Dictionary of attributes composed of [AttributeName]-[Value] pairs.
        /// </summary>
        protected Dictionary<String, String> attributes;

        /// <summary>
        /// Adds the attribute to the object.
        /// </summary>
        /// <param name="key">The attribute name.</param>
        /// <param name="value">The attribute value.</param>
        public void AddAttribute(String key, String value)
        {
            // Dictionary.Add throws ArgumentException on a repeated key, so a key that appears
            // twice for the same object stops the parse.
            attributes.Add(key, value);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AttributesOwner" /> class.
        /// </summary>
        public AttributesOwner()
        {
            attributes = new Dictionary<string, string>();
        }

        /// <summary>
        /// Gets an attribute value from the object by its name.
        /// </summary>
        /// <param name="attributeId">The attribute id.</param>
        /// <param name="nodeId">The node id.</param>
        /// <returns>Attribute value or null if attribute's name isn't a know value</returns>
        public string GetAttribute(String attributeId, uint nodeId)
        {
            bool dependsOnNodeId;
            string attribute = null;

            // A missing attribute yields null instead of throwing, so callers must test for null.
            if (attributes.ContainsKey(attributeId))
            {
                attribute = ParseValue(attributes[attributeId], nodeId, out dependsOnNodeId);
            }

            return attribute;
        }

        /// <summary>
        /// Gets the attribute.
        /// </summary>
        /// <param name="attributeId">The attribute id.</param>
        /// <param name="nodeId">The node id.</param>
        /// <param name="dependsOnNodeId">if set to <c>true</c> [depends on node id].</param>
        /// <returns></returns>
        public string GetAttribute(String attributeId, uint nodeId, out bool dependsOnNodeId)
        {
            string attribute = null;

            if (attributes.ContainsKey(attributeId))
            {
                attribute = ParseValue(attributes[attributeId], nodeId, out dependsOnNodeId);
            }
            else
            {
                dependsOnNodeId = false;
            }

            return attribute;
        }

        /// <summary>
        /// Replace a string value to the true node id value if needed.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="nodeId">The node id.</param>
        /// <param name="dependsOnNodeId">if set to <c>true</c> [depends on node id].</param>
        /// <returns></returns>
        private string ParseValue(string value, uint nodeId, out bool dependsOnNodeId)
        {
            ulong result;
            string sResult;

            // The prefix match ignores case, so "$NODEID" and "$NodeId" both match. Example:
            // "$NODEID+0x180" with node id 5 gives 384 + 5 = "389".
            if (value.StartsWith("$NodeID", true, null))
            {
                dependsOnNodeId = true;

                // The split makes at most two parts, so everything after the first '+' is taken as
                // the offset.
                string[] datas = value.Split(new char[] { '+' }, 2);
                if (datas.Length == 2)
                {
                    value = datas[1].Trim();
                    result = Convert.ToUInt32(value, EDSParser.GetNumberBase(value));
                    result += nodeId;
                }
                else
                {
                    result = nodeId;
                }
                sResult = result.ToString();
            }
            else
            {
                dependsOnNodeId = false;
                // Integers with a leading zero are rewritten as decimal text, so "0x0007" becomes
                // "7" and octal "010" becomes "8". Text containing '.' is returned unchanged.
                // Callers rely on this when they convert results without giving a base.
                if (value.StartsWith("0") && value.IndexOf('.') < 0)
                {
                    result = Convert.ToUInt64(value, EDSParser.GetNumberBase(value));
                    sResult = result.ToString();
                }
                else
                {
                    sResult = value;
                }
            }


            return sResult;
        }

    }
}
