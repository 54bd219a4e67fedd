/*
 * Entry object of the DLL. Start builds an EgaController and returns the DLL path, Stop and
 * Dispose tear it down, and Check hands out the update file path reported by the controller. Every
 * access to the controller and to that path runs under one lock.
 */
using Egais.Domens;
using Zensania.Queue;
using System;

namespace egaisdll
{
    /// <summary>
    /// MarshalByRefObject lets a host in another AppDomain call it through a proxy.
    /// </summary>
    [Serializable]
    public class Egaisdll : MarshalByRefObject, IDisposable, ISubDll
    {
        Object lck = new Object();
        EgaController ctrl;
        String filePath;

        public void Dispose()
        {
            Stop();
        }

        public string Start()
        {
            logger.InitLogger();
            lock (lck)
            {
                ctrl = new EgaController(logger.conf["baseaddress"], OnUpdate);
            }
            return logger.dllPath;
        }

        public void Stop()
        {
            lock (lck)
            {
                ctrl?.Dispose();
                ctrl = null;
            }
        }

        private void OnUpdate(String _filePath)
        {
            lock(lck)
            {
                filePath = _filePath;
            }
        }

        public string Check()
        {
            lock(lck)
            {
                // Clearing the path after reading it means each reported path is returned by
                // exactly one Check call.
                var ret = filePath;
                filePath = null;
                return ret;
            }
        }
    }
}
