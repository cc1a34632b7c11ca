/*
 * Declares two IUnknown-based COM interfaces: the first finds a connection point by interface ID,
 * and the second subscribes a sink through Advise and cancels the subscription with Unadvise.
 */
using System;
using System.Runtime.InteropServices;


[ComImport, 
    Guid("B196B284-BAB4-101A-B69C-00AA00341D07"), 
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IcpContainer2 {
		/// <summary>
		/// Keep the member order unchanged, because calls bind by vtable slot.
		/// </summary>
		void EnumConnectionPoints(out IntPtr ppEnum);
		void FindConnectionPoint(ref Guid riid, [MarshalAs(UnmanagedType.Interface)]out Object ppCP);
	}
	[ComImport, 
    Guid("B196B286-BAB4-101A-B69C-00AA00341D07"), 
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface Icp2 {
		void GetConnectionInterface(out Guid pIID);
		void GetConnectionPointContainer([MarshalAs(UnmanagedType.Interface)]out Object ppCPC);
		void Advise([MarshalAs(UnmanagedType.Interface)]
			Object pUnkSink,
					out int pdwCookie);
		/// <summary>
		/// Takes the cookie that Advise returned.
		/// </summary>
		void Unadvise(int dwCookie);
		void EnumConnections(out IntPtr ppEnum);
	}
