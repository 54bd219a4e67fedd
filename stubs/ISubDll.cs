// Stand-in for the host's contract: the service of the plug-in's maker loads the dll and calls it
// through this interface. Compiled into the plug-in.
namespace Egais.Domens
{
    public interface ISubDll
    {
        string Start();
        void Stop();
        string Check();
    }
}
