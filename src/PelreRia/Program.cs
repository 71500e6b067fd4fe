/*
 * Starts the process as a Windows service that hosts a single GalneVan instance. It also declares
 * native entry points: Base64 decoding from HDCP_Utils.dll, the execute, server and finish calls
 * from HwDevComm.dll, and the kernel32 global-memory functions. Main only registers the service,
 * and none of the imports is called here.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace PelreRia
{
    static class Program
    {
        [DllImport("HDCP_Utils.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern string HDCP_Base64Decode(string pInputInfo, ref uint pSizeInput);

        /// <summary>
        /// HwDev_Execute and HwDev_Finish both take the receive buffer as ref IntPtr, so the native
        /// side writes a pointer back into the caller's variable.
        /// </summary>
        [DllImport("HwDevComm.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int HwDev_Execute(string pDevInfoBuf, int nDevInfoLen, IntPtr pSendBuf, int nSendLen, ref IntPtr pRecvBuf, ref uint pRecvLen, CallBack pFuncTotalDone);

        [DllImport("HwDevComm.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int HwDev_Server(int nSwith, string pServerInfo, int nServerInfoLen, FuncProcessData pFuncProcessData);

        [DllImport("HwDevComm.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public static extern int HwDev_Finish(ref IntPtr pRecvBuf);

        [DllImport("kernel32.dll", EntryPoint = "GlobalAlloc")]
        public static extern IntPtr GlobalAlloc(int uFlags, int dwBytes);

        [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
        public static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
        public static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
        public static extern bool GlobalUnlock(IntPtr hMem);

        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new GalneVan()
            };
            // This blocks until the service stops, and it works only when the service control
            // manager starts the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
