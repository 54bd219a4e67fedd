/*
 * Keeps the station's state in the current user's registry under Software\Zensania\egaisdll and
 * mirrors it in public fields. The constructor opens or creates the key and reads the FSRAR ID,
 * the server state and the station ID, and on first run it makes a new GUID station ID and saves
 * it. The Update methods write to the registry only when the value really changes and return
 * whether it did. The key stays open until Dispose, so Update calls must come before it. Line,
 * transport path and log folder are read from logger.conf on every access and are not stored here.
 */
using Microsoft.Win32;
using System;
using Zensania.Utils;

namespace Zensania.Queue
{
    /// <summary>
    /// Данные станции, сохраняемые в реестре
    /// </summary>
    class RegData : IDisposable
    {
        RegistryKey key;

        public String fsrarID;
        public EgaServState servState;
        public String stationID;

        public RegData()
        {
            key = Registry.CurrentUser.CreateSubKey(@"Software\Zensania\egaisdll");
            fsrarID = key.GetValue("fsrarID") as String;
            // A missing servState value reads as the default 0 and is cast to EgaServState.
            servState = (EgaServState)Convert.ToInt32(key.GetValue("servState", 0));
            stationID = key.GetValue("stationID") as String;
            if(String.IsNullOrEmpty(stationID))
            {
                stationID = Guid.NewGuid().ToString();
                key.SetValue("stationID", stationID);
            }
        }

        public void Dispose()
        {
            key.Close();
        }

        public bool HasFsrar()
        {
            return !String.IsNullOrEmpty(fsrarID);
        }

        public bool UpdateFsrarID(String id)
        {
            if(id == fsrarID)
                return false;
            fsrarID = id;
            key.SetValue("fsrarID", id);
            return true;
        }

        public bool UpdateServState(EgaServState state)
        {
            if(state == servState)
                return false;
            servState = state;
            key.SetValue("servState", (int)state);
            return true;
        }

        public String lineNum
        { get { return logger.conf["line"]; } }

        public String transportPath
        { get { return logger.conf["transportpath"]; } }

        public String transportLogdir
        { get { return logger.conf["transportlog"]; } }

        public String GetFsrarStation(bool shortMode)
        {
            // In long mode the result has two lines, the FSRAR ID and then the station GUID. In
            // short mode it is the ID alone, which can be null before one is known.
            return shortMode ? fsrarID : fsrarID + Environment.NewLine + stationID;
        }
    }
}
