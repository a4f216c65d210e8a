using System;
using System.Collections.Generic;
using Jigfdt.Fdt100;
using KernelInterfaces.Techno;
using KernelInterfaces.Architecture;

namespace TechnologicalKernel.Information
{
    /// <summary>
    /// This Manager manage the Information defined in the configuration file. <br/>
    /// It allows to change some information values as well as get them back.
    /// </summary>
    class InformationManager : FdtDtmInterfaceManager
        , ZallanexElectric.Cet.FrameDtm.ICetDtmCore
        , ZallanexElectric.Cet.FrameDtm.ICetPropertyServer
        , ZallanexElectric.Cet.FrameDtm.ICetEventable
        , IRemoteInformationProvider
    {
        /// <summary>
        /// Return codes of the ICet* interfaces. Results of cetFrame calls are compared with
        /// CET_OK, so these share the frame's numbering.
        /// </summary>
        private const int CET_OK = 0;
        private const int CET_BAD_ID = 4;
        private const int CET_NOT_SUBCRIBED = 5;
        private const int CET_ALREADY_SET = 6;
        private const int CET_INVALID_PARAM = 7;
        private const int CET_ALLREADY_SUBCRIBED = 9;

        /// <summary>
        /// zallanexDtmId and cetFrame stay null until SetFrameCallback succeeds. They are set only
        /// once, and until then every remote call returns null or false.
        /// </summary>
        private string zallanexDtmId;
        private string fdtDomainId;
        /// <summary>
        /// Non-null only when the frame reported "SoMachine". That name is then still used to build
        /// property names sent to the frame, while "FDT" is used towards the provider.
        /// </summary>
        private string fdtOldDomainId;
        private ZallanexElectric.Cet.FrameDtm.ICetFrame cetFrame;

        /// <summary>
        /// Name of the domain in which Cet.FrameDtm properties are stored in the TK.
        /// </summary>
        private const string CET_FRAME_INFORMATION_DOMAIN_NAME = "Cet.FrameDtm";

        /// <summary>
        /// Maps a property id to the listeners of that property, keyed by target id. An inner
        /// dictionary is removed as soon as it becomes empty.
        /// </summary>
        private Dictionary<string, IDictionary<string, ZallanexElectric.Cet.FrameDtm.ICetEventable>> propertySubscribers;

        private IInformationsProvider informationProvider;

        /// <summary>
        /// Ids take the form "domain::property", e.g. "SoMachine::Speed".
        /// </summary>
        private const string DOMAIN_ID_SEPARATOR = "::";

        /// <summary>Initializes a new instance of the <see cref="InformationManager"/> class.</summary>
        /// <param name="fdt">The fdt.</param>
        /// <param name="systemTag">The system tag.</param>
        /// <param name="fdtVersion">The FDT version.</param>
        /// <param name="filesManagerToUse">The files manager to use.</param>
        /// <seealso cref="InformationManager"/>
        public InformationManager(IFdtContainer fdt, string systemTag, FdtDtmVersion fdtVersion, CommonTools.IO.FilesManager filesManagerToUse)
            : base(fdt, systemTag, fdtVersion, filesManagerToUse)
        {
            fdtDtmDataConvertor = new InformationDataConvertor(filesManagerToUse, systemTag);
            propertySubscribers = new Dictionary<string, IDictionary<string, ZallanexElectric.Cet.FrameDtm.ICetEventable>>();
        }

        /// <summary>Calls a method on the server.
		/// <para>No service is available for this manager: an exception is always thrown.</para>
		/// </summary>
		/// <param name="serviceId">Identifier of the method to be executed.</param>
		/// <param name="serviceArgs">Parameters to be passed to the method in a
		/// xml-format string.</param>
        public override string ExecuteExternalService(string serviceId, string serviceArgs)
        {
            throw new Exception("InformationManager : No service available for this manager.");
        }

        /// <summary/>
        public override void OnEvent(string eventId, string eventArgs)
        {
            throw new Exception("InformationManager : No service available for this manager.");
        }

        /// <summary>
        /// Attaches a call-back object to allow server to obtain access to CET Frame services.
        /// </summary>
        ///<param name="DtmID">[in] Identifies the current DTM instance</param>
        ///<param name="frameCallback">[in] Call-back pointer to CET Frame object.</param>
        ///<returns>One of the values:</returns>
        ///<list type="bullet">
        ///<item>
        ///<description>OK</description>
        ///</item>
        ///<item>
        ///<description>ALREADY_SET</description>
        ///<para>The frame callback has been already set</para>
        ///</item>
        ///<item>
        ///<description>INVALID_PARAM</description>
        ///</item>
        ///</list>
        public int SetFrameCallback(string DtmID, ZallanexElectric.Cet.FrameDtm.ICetFrame frameCallback)
        {
            // Checked before argument validation, so any second call returns CET_ALREADY_SET, even
            // one with null arguments.
            if (zallanexDtmId != null || cetFrame != null)
            {
                return CET_ALREADY_SET;
            }
            if (DtmID == null || frameCallback == null)
            {
                return CET_INVALID_PARAM;
            }
            zallanexDtmId = DtmID;
            cetFrame = frameCallback;

            // SetInformationProvider must have been called first. A failure in this block keeps
            // the stored callback and still returns CET_OK, but domains not yet announced stay
            // unannounced.
            try
            {
                // The return code is ignored; only the out value decides which domain is
                // announced.
                frameCallback.GetProperty("fdtDomainId", out fdtDomainId);
                if (fdtDomainId != null)
                {
                    //Case of SoMachine : remote information will be in a 'FDT' domain instead
                    //of a 'SoMachine' one
                    if ("SoMachine".Equals(fdtDomainId))
                    {
                        // Example: the frame reports "SoMachine", so fdtDomainId becomes "FDT" and
                        // fdtOldDomainId becomes "SoMachine".
                        fdtOldDomainId = fdtDomainId;
                        fdtDomainId = "FDT";
                    }
                    informationProvider.NotifyDomainAdded(fdtDomainId);
                }
                else
                {
                    // "FDT" is announced, but fdtDomainId stays null, so GetSafePropertyName then
                    // sends bare property names.
                    informationProvider.NotifyDomainAdded("FDT");
                }
                // The Cet.FrameDtm domain is always announced last, after the FDT one.
                informationProvider.NotifyDomainAdded(CET_FRAME_INFORMATION_DOMAIN_NAME);
            }
            catch (Exception)
            {
                //Swallow the exception because we need to return the error code expected
            }
            return CET_OK;
        }

        /// <summary>
        /// Returns available DTM identifier.
        /// </summary>
        /// <returns>
        /// Available DTM identifier or null if no DTM is available.
        /// </returns>
        public string GetDtmID()
        {
            return zallanexDtmId;
        }

        public ZallanexElectric.Cet.FrameDtm.ICetFrame GetCetFrame()
        {
            return cetFrame;
        }

        /// <summary>
        /// Gets the FDT2 property value identified by 'propID'.
        /// </summary>
        /// <param name="propID">[in] The property ID.</param>
        /// <param name="value">[out] The property value.</param>
        /// <returns>One of the values:</returns>
        /// <list type="bullet">
        /// <item>
        /// <description>OK</description>
        /// </item>
        /// <item>
        /// <description>BAD_ID</description>
        /// </item>
        /// </list>
        public int GetProperty(string propID, out string value)
        {
            IList<string> ps3Values = new List<string>();
            // A null id returns an empty string, whereas the other CET_BAD_ID paths return null.
            if (propID == null)
            {
                value = "";
                return CET_BAD_ID;
            }

            String fdtDtmValue;
            int response;
            string localPropId;

            //Checking if the propID contains a domain prefix
            String[] idParts = propID.Split(new string[] { DOMAIN_ID_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
            //If the id has a domain name, we check if it's the local one or not
            if (idParts.Length == 2)
            {
                localPropId = idParts[1];
                // The prefix must equal the DTM id given to SetFrameCallback. Before that call the
                // id is null, so every prefixed id is rejected.
                if (DomainIsTheLocalOne(idParts[0]) == false)
                {
                    //The domain name is not the local one (SoMax)
                    value = null;
                    return CET_BAD_ID;
                }
            }
            else
            {
                localPropId = propID;
            }
            // Only "PropertyList" goes through the format converter; other values are returned as
            // the provider gives them.
            if (localPropId == "PropertyList")
            {
                string daFdtPropertyElementValue = informationProvider.GetInformationList();

                ps3Values.Add(daFdtPropertyElementValue);
                fdtDtmValue = fdtDtmDataConvertor.FromPS3ToFdtDtm(ps3Values, InformationFormatId.PropertyList);
            }
            else
            {
                fdtDtmValue = informationProvider.GetInformation(localPropId);
            }
            // An empty value is reported as an unknown id, so a property whose value is empty
            // cannot be read.
            if (String.IsNullOrEmpty(fdtDtmValue))
            {
                value = null;
                response = CET_BAD_ID;
            }
            else
            {
                value = fdtDtmValue;
                response = CET_OK;
            }
            return response;
        }

        /// <summary>
        /// Subscribes the selected target to the specified property's events.
        /// </summary>
        /// <param name="targetID">The target ID.</param>
        /// <param name="propID">The property ID.</param>
        /// <param name="target">The target pointer.</param>
        /// <returns>One of the values:</returns>
        /// <list type="bullet">
        /// <item>
        /// <description>OK</description>
        /// </item>
        /// <item>
        /// <description>BAD_ID</description>
        /// </item>
        /// <item>
        /// <description>ALLREADY_SUBCRIBED</description>
        /// </item>
        /// </list>
        public int Subscribe(string targetID, string propID, ZallanexElectric.Cet.FrameDtm.ICetEventable target)
        {
            int resultat;
            try
            {
                // The provider is subscribed before the local entry is added. A second
                // subscription by the same target makes the add throw ArgumentException, which
                // gives CET_ALLREADY_SUBCRIBED. A null target id throws ArgumentNullException, a
                // subclass, and gives the same code.
                if (informationProvider.SubscribeToInformationChange(propID))
                {
                    AddValueListToDictionnary(propID, targetID, target, propertySubscribers);
                    resultat = CET_OK;
                }
                else
                {
                    resultat = CET_BAD_ID;
                }
            } 
            catch (ArgumentException) 
            { 
                resultat = CET_ALLREADY_SUBCRIBED;
                CoreManager._ThrowError(ErrorLevel.Warning, "Unable to subscribe to this property.");
            }
            return resultat;
        }

        /// <summary>
        /// Unsubscribes the selected target from the specified property's events.
        /// </summary>
        /// <param name="targetID">The target ID.</param>
        /// <param name="propID">The property ID.</param>
        /// <returns>One of the values:</returns>
        /// <list type="bullet">
        /// <item>
        /// <description>OK</description>
        /// </item>
        /// <item>
        /// <description>BAD_ID</description>
        /// </item>
        /// <item>
        /// <description>NOT_SUBCRIBED</description>
        /// </item>
        /// </list>
        public int Unsubscribe(string targetID, string propID)
        {
            int resultat;

            try
            {
                // The provider is unsubscribed first. KeyNotFoundException from the local removal,
                // raised when this target or property was never registered, gives
                // CET_NOT_SUBCRIBED.
                if (informationProvider.UnsubscribeToInformationChange(propID))
                {
                    RemoveValueListFromDictionnary(propID, targetID, propertySubscribers);
                    resultat = CET_OK;
                }
                else
                {
                    resultat = CET_BAD_ID;
                }
            }
            catch (KeyNotFoundException)
            {
                resultat = CET_NOT_SUBCRIBED;
                CoreManager._ThrowError(ErrorLevel.Warning, "Unable to unsubscribe from this property.");
            }
            return resultat;
        }

        /// <summary>
        /// ICetEventable implementation.
        /// </summary>
        /// <param name="sourceID">The ID of the event source.</param>
        /// <param name="eventID">The ID of the event.</param>
        /// <param name="value">The value sent with the event.</param>
        /// <returns>OK</returns>
        public int Event(string sourceID, string eventID, string value)
        {
            List<string> fdtDtmDataList = new List<string>();
            fdtDtmDataList.Add(value);
            // A whole property list arrives in FDT/DTM format and is converted before being handed
            // to the provider with its source.
            if (eventID == "PropertyList")
            {
                string daDefaultFormatValue = fdtDtmDataConvertor.FromFdtDtmToPS3(fdtDtmDataList, InformationFormatId.PropertyList);
                informationProvider.NotifyRemoteInformationListChanged(sourceID, daDefaultFormatValue);
            }
            else
            {
                // The source's own prefix is stripped: source "X" with event "X::Speed" gives
                // "Speed". Other prefixes are kept.
                string daSearchStr = sourceID + DOMAIN_ID_SEPARATOR;
                if (eventID.StartsWith(daSearchStr))
                {
                    eventID = eventID.Remove(0, daSearchStr.Length);
                }
                // A source named after the original "SoMachine" domain is reported as "FDT", the
                // domain that was announced to the provider.
                if (!String.IsNullOrEmpty(fdtOldDomainId) && fdtOldDomainId.Equals(sourceID))
                {
                    sourceID = "FDT";
                }
                informationProvider.NotifyARemoteInformationChanged(eventID, value, sourceID);
            }
            return CET_OK;
        }

        /// <summary>
        /// Determines whether the specified domain is the fdt domain.
        /// </summary>
        /// <param name="domainId">The domain id.</param>
        /// <returns>
        /// 	<c>true</c> if the specified domain id is the fdt domain; otherwise, <c>false</c>.
        /// </returns>
        private bool DomainIsFdt(String domainId)
        {
            // Compares against the remapped id, so "SoMachine" does not match once it has been
            // replaced by "FDT".
            return domainId == fdtDomainId;
        }

        /// <summary>
        /// Determines whether [is domain the local one] the specified domain id.
        /// </summary>
        /// <param name="domainId">The domain id.</param>
        /// <returns>
        /// 	<c>true</c> if [is domain the local one] the specified domain id; otherwise, <c>false</c>.
        /// </returns>
        private bool DomainIsTheLocalOne(String domainId)
        {
            // Always false for a non-null id before SetFrameCallback, because zallanexDtmId is
            // still null.
            return domainId == zallanexDtmId;
        }

        public void SetInformationProvider(IInformationsProvider informationProvider)
        {
            this.informationProvider = informationProvider;
        }

        /// <summary>
        /// Gets the fdt domain id.
        /// </summary>
        /// <returns>The Fdt domain id.</returns>
        public string GetFdtDomainId()
        {
            return this.fdtDomainId;
        }

        /// <summary>
        /// Creates the inner dictionary on first use and replaces a null one. A duplicate secondary
        /// key throws ArgumentException, and null keys or a null dictionary throw
        /// ArgumentNullException.
        /// </summary>
        private void AddValueListToDictionnary<Key1, Key2, Value>(Key1 primaryKey, Key2 secundaryKey, Value valueToAdd, IDictionary<Key1, IDictionary<Key2, Value>> dictionary)
        {
            if (dictionary == null || primaryKey == null || secundaryKey == null)
            {
                throw new ArgumentNullException("One of the argument is null.");
            }
            if (dictionary.ContainsKey(primaryKey))
            {
                IDictionary<Key2, Value> secundaryDictionnary = dictionary[primaryKey];
                if (secundaryDictionnary == null)
                {
                    secundaryDictionnary = new Dictionary<Key2, Value>();
                    secundaryDictionnary.Add(secundaryKey, valueToAdd);
                    dictionary[primaryKey] = secundaryDictionnary;
                }
                else
                {
                    if (secundaryDictionnary.ContainsKey(secundaryKey))
                    {
                        throw new ArgumentException("The secundary key '" + secundaryKey + "' is allready present in the dictionary.");
                    }
                    else
                    {
                        secundaryDictionnary.Add(secundaryKey, valueToAdd);
                    }
                }
            }
            else
            {
                IDictionary<Key2, Value> secundaryDictionnary = new Dictionary<Key2, Value>();
                secundaryDictionnary.Add(secundaryKey, valueToAdd);
                dictionary[primaryKey] = secundaryDictionnary;
            }
        }

        /// <summary>
        /// Missing keys throw KeyNotFoundException. Removing the last listener also removes the
        /// primary key, so ContainsKey in NotifyInformationChanged means at least one listener is
        /// registered.
        /// </summary>
        private void RemoveValueListFromDictionnary<Key1, Key2, Value>(Key1 primaryKey, Key2 secundaryKey, IDictionary<Key1, IDictionary<Key2, Value>> dictionary)
        {
            if (!dictionary.ContainsKey(primaryKey))
            {
                throw new KeyNotFoundException("Unable to find the primary key is the dictionary.");
            }
            IDictionary<Key2, Value> secundaryDictionnary = dictionary[primaryKey];
            if (!secundaryDictionnary.ContainsKey(secundaryKey))
            {
                throw new KeyNotFoundException("Unable to find the secundary key in the dictionary.");
            }
            secundaryDictionnary.Remove(secundaryKey);
            if (secundaryDictionnary.Count == 0)
            {
                dictionary.Remove(primaryKey);
            }
        }

        /// <summary>
        /// The old domain is checked first, so every domain except Cet.FrameDtm maps onto it.
        /// Example: old "SoMachine", infoId "Speed" gives "SoMachine::Speed". If the frame rejects
        /// that name, the bare "Speed" is tried.
        /// </summary>
        public string GetRemoteInformation(string domainId, string infoId)
        {
            String concerningVariableName;
            //Normally, this condition is never <c>true</c>
            //Because it's GE (COM host for SoMax) which manage the remote information in the case of SoMax
            if (domainId != CET_FRAME_INFORMATION_DOMAIN_NAME && !String.IsNullOrEmpty(fdtOldDomainId))
            {
                concerningVariableName = fdtOldDomainId + DOMAIN_ID_SEPARATOR + infoId;
            }
            else if (domainId != CET_FRAME_INFORMATION_DOMAIN_NAME && !String.IsNullOrEmpty(fdtDomainId))
            {
                concerningVariableName = domainId + DOMAIN_ID_SEPARATOR + infoId;
            }
            else
            {
                concerningVariableName = infoId;
            }
            string result = null;
            if (cetFrame != null)
            {
                int daResult = cetFrame.GetProperty(concerningVariableName, out result);
                if (daResult != CET_OK)
                {
                    daResult = cetFrame.GetProperty(infoId, out result);
                }
                // Any non-OK result, even after the fallback, gives null rather than a partial out
                // value.
                if (daResult != CET_OK)
                {
                    result = null;
                }
            }
            return result;
        }

        public string GetRemoteInformationList(string domainId)
        {
            String result = null;
            if (cetFrame != null)
            {
                // If the prefixed name is rejected, the bare "PropertyList" is tried. Only a
                // CET_OK answer is converted to PS3 format; anything else gives null.
                String concerningVariableName = GetSafePropertyName(domainId, "PropertyList");
                string tmpResult;
                int daResult = cetFrame.GetProperty(concerningVariableName, out tmpResult);
                if (daResult != CET_OK)
                {
                    daResult = cetFrame.GetProperty("PropertyList", out tmpResult);
                }
                if (daResult == CET_OK)
                {
                    IList<string> daPropertyList = new List<string>();
                    daPropertyList.Add(tmpResult);
                    result = fdtDtmDataConvertor.FromFdtDtmToPS3(daPropertyList, InformationFormatId.PropertyList);
                }
            }
            return result;
        }

        /// <summary>
        /// Rules: no FDT domain id, or the Cet.FrameDtm domain, gives the bare name. If an old
        /// domain exists it is used as the prefix; otherwise the given domain is. Example:
        /// fdtDomainId "X", domain "Y", "Speed" gives "Y::Speed".
        /// </summary>
        private string GetSafePropertyName(string domainId, string propertyName)
        {
            string concerningVariableName;
            if (String.IsNullOrEmpty(fdtDomainId) || CET_FRAME_INFORMATION_DOMAIN_NAME.Equals(domainId))
            {
                concerningVariableName = propertyName;
            }
            else if (!String.IsNullOrEmpty(fdtOldDomainId))
            {
                concerningVariableName = fdtOldDomainId + DOMAIN_ID_SEPARATOR + propertyName;
            }
            else
            {
                concerningVariableName = domainId + DOMAIN_ID_SEPARATOR + propertyName;
            }
            return concerningVariableName;
        }

        public void NotifyInformationChanged(string infoId, string newValue)
        {
            if (propertySubscribers.ContainsKey(infoId))
            {
                IDictionary<string, ZallanexElectric.Cet.FrameDtm.ICetEventable> variableListeners = propertySubscribers[infoId];
                if (variableListeners != null)
                {
                    // Events carry this DTM's id as source. A listener that subscribes or
                    // unsubscribes this property from inside Event changes the collection being
                    // enumerated, and the enumeration then throws.
                    foreach (ZallanexElectric.Cet.FrameDtm.ICetEventable variableListener in variableListeners.Values)
                    {
                        variableListener.Event(zallanexDtmId, infoId, newValue);
                    }
                }
            }
        }

        public void NotifyInformationListChanged(string newValue)
        {
            IList<string> inputList = new List<string>();
            inputList.Add(newValue);
            // The conversion runs even when no frame is attached, so format errors still surface
            // here.
            string tmpDtm = fdtDtmDataConvertor.FromPS3ToFdtDtm(inputList, InformationFormatId.PropertyList);

            if (cetFrame != null)
            {
                cetFrame.Event(zallanexDtmId, "PropertyList", tmpDtm);
            }
        }

        public bool SubscribeToRemoteInformationChange(string domainId, string infoId)
        {
            bool result = false;
            if (cetFrame != null)
            {
                String concerningVariableName = GetSafePropertyName(domainId, infoId);
                // This manager is passed as the target, so frame changes come back through Event.
                int daResult = cetFrame.Subscribe(zallanexDtmId, concerningVariableName, this);
                result = daResult == CET_OK;
            }
            return result;
        }

        public bool UnsubscribeToRemoteInformationChange(string domainId, string infoId)
        {
            bool result = false;
            if (cetFrame != null)
            {
                String concerningVariableName = GetSafePropertyName(domainId, infoId);
                int daResult = cetFrame.Unsubscribe(zallanexDtmId, concerningVariableName);
                result = daResult == CET_OK;
            }
            return result;
        }
    }
}
