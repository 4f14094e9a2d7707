// Stand-in for the SolidWorks add-in interfaces (SolidWorks.Interop.swpublished) that the host
// calls on an add-in.
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }

    public interface ISwPEManager
    {
        void IdentifyToSW(object classFactory);
    }

    public interface ISwPEClassFactory
    {
        void SetPartnerKey(string key, out object obj);
    }
}
