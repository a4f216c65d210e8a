// Stand-in for the CET frame interop assemblies ZallanexElectric.Cet.FrameDtm and ZallanexPrivateControlInterface.Interop (declarations only).
namespace ZallanexElectric.Cet.FrameDtm
{
    public interface ICetPropertyServer
    {
        int GetProperty(string propID, out string value);
        int Subscribe(string targetID, string propID, ICetEventable target);
        int Unsubscribe(string targetID, string propID);
    }
    public interface ICetEventable { int Event(string sourceID, string eventID, string value); }
    public interface ICetDtmCore : ICetPropertyServer
    {
        int SetFrameCallback(string DtmID, ICetFrame frameCallback);
        string GetDtmID();
        ICetFrame GetCetFrame();
    }
    public interface ICetFrameActiveXPresenter : ICetPropertyServer { }
    public interface ICetDtmActiveX { }
    public interface ICetFrame : ICetPropertyServer, ICetEventable
    {
        int GetActiveXPresenter(string dtmId, string functionId, ICetDtmActiveX activeX, out string uri, out ICetFrameActiveXPresenter presenter);
    }
}

namespace ZallanexPrivateControlInterface.Interop
{
    public interface ICetControlDtmCore
    {
        void GetLastModification(out string pbstrXmlModification, out bool pbRet);
        void OnChildValidateModification(string bstrSystemTag, string bstrXmlModification, out bool pbRet);
    }
    public interface ICetControlDtmCore2
    {
        void GetControlInterfaceDescription(out string pbstrXmlControlInterfaceDescription, out bool pbRet);
        void GetControlParameters(string bstrParameterPath, out string pbstrXmlControlParameter, out bool pbRet);
        void SetControlParameters(string bstrXmlControlParameter, out bool pbRet);
    }
    public interface ICetControlDtmInformation { }
}
