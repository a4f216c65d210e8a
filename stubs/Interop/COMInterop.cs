// Stand-in for the interop assembly Jigfdt.COMInterop (declarations only: the persistence interfaces the DTM implements or calls).
namespace Jigfdt.COMInterop
{
    public interface UCOMIPersist { void GetClassID(out System.Guid pClassID); }
    public interface UCOMIErrorLog { }
    public interface UCOMIPropertyBag
    {
        void Read(string pszPropName, out object pVar, UCOMIErrorLog pErrorLog);
        void Write(string pszPropName, ref object pVar);
    }
    public interface UCOMIPersistPropertyBag : UCOMIPersist
    {
        void InitNew();
        void Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog);
        void Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties);
    }
}
