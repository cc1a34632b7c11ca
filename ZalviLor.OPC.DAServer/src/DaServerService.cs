/*
 * The Windows service ZalviLor.DAServer: the same server as the console mode, started and stopped
 * by the service manager (or mono-service), with the control pipe on ControlChannel.ServicePipeName.
 * An exit command sets the shutdown event, and the service then stops itself.
 */
using System.ServiceProcess;
using System.Threading;

namespace ZalviLor.OPC.DAServer
{
    internal sealed class DaServerService : ServiceBase
    {
        private int _stopped;

        internal DaServerService()
        {
            ServiceName = ServiceProbe.Name;
        }

        protected override void OnStart(string[] args)
        {
            Program.StartServer(ControlChannel.ServicePipeName);
            new Thread(() =>
            {
                Program.ShutdownHandle.WaitOne();
                if (Volatile.Read(ref _stopped) == 0)
                {
                    Stop();
                }
            }) { IsBackground = true, Name = "SelvirioOpcDaServiceShutdown" }.Start();
        }

        protected override void OnStop()
        {
            if (Interlocked.Exchange(ref _stopped, 1) == 0)
            {
                Program.StopServer();
            }
        }
    }
}
