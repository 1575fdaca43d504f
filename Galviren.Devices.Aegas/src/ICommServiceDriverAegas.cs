/*
 * Declares a disposable contract for binding, connecting, disconnecting and executing string
 * scripts that return strings.
 */
using System;

namespace Galviren.Devices.Aegas
{
    public interface ICommServiceDriverAegas:IDisposable
    {
        void InitBindding();
        bool Connect();
        bool Disconnect();
        string ScriptExecute(string script);
    }

}
