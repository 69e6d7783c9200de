/*
 * Wraps a native USB library to open one device by vendor and product id, send and receive raw
 * bytes, and close it. A reader/writer lock guards the device handle. Open and Close take the
 * write lock to change the handle, while WriteRaw and ReadRaw share the read lock and return -1
 * when no handle is set. Reconnect closes the device, then retries Open with pauses of up to one
 * second.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Shared;

namespace Connex
{
	public class UsbConnection
	{
		private IntPtr _deviceHandle;
		private const string LibraryName = "USB.dll";
		/// <summary>
		/// These ids are read from branding once, when the object is built. Open and
		/// DeviceIsAvailable each try both product ids.
		/// </summary>
		private readonly int _vid = BrandingResourceResolver.GetOemIdProperty( "VID" );
		private readonly int _pid = BrandingResourceResolver.GetOemIdProperty( "PID" );
		private readonly int _pid2 = BrandingResourceResolver.GetOemIdProperty( "PID2" );
		public event Action UsbOpened;
		public event Action UsbDisconnected;
		public event Action<Exception> ErrorEvent;
		private readonly ReaderWriterLockSlim _locker = new ReaderWriterLockSlim();
		private readonly AutoResetEvent _waitingForDevice = new AutoResetEvent(false);
		public bool AllowStateChange = true;


		public UsbConnection()
		{
			usb_init();
		}

		public bool Open()
		{
            try
			{
				_locker.EnterWriteLock();
				// An already open handle is kept and reported as success without reopening. PID2
				// is tried first, and PID only if that fails.
				if (_deviceHandle != IntPtr.Zero)
					return _deviceHandle != IntPtr.Zero;
				_deviceHandle = usb_open(_vid, _pid2);
				if (_deviceHandle == IntPtr.Zero)
					_deviceHandle = usb_open(_vid, _pid);
				if (_deviceHandle != IntPtr.Zero)
				{
					Trace.WriteLine("Device connected");
					// This event is raised while the write lock is still held. A handler on this
					// thread that calls WriteRaw or ReadRaw would enter the lock recursively,
					// which a ReaderWriterLockSlim with default settings rejects with an
					// exception.
					UsbOpened?.Invoke();
				}

				return _deviceHandle != IntPtr.Zero;

			}
			finally
			{
				_locker.ExitWriteLock();
			}
		}

		public bool DeviceIsAvailable()
		{
			try
			{
				// Checks PID before PID2, the reverse of Open's order. Any exception from the
				// native call goes to ErrorEvent, and the device is reported as unavailable.
				return usb_is_available(_vid, _pid) || usb_is_available(_vid, _pid2);
			}
			catch (Exception e)
			{
				ErrorEvent?.Invoke(e);
				return false;
			}

		}

		public int WriteRaw(byte[] data)
		{
			return WriteRaw(data, data.Length);
		}

		public int WriteRaw(byte[] data, int length)
		{
			var result = -1;
			try
			{
				_locker.EnterReadLock();
				if (_deviceHandle == IntPtr.Zero)
					return result;
				result = usb_write_raw(_deviceHandle, data, length);
				return result;
			}
			finally
			{
				_locker.ExitReadLock();
			}
		}

		public int ReadRaw(byte[] data, int length)
		{
			var result = -1;
			try
			{
				_locker.EnterReadLock();
				// With no handle, the call waits up to 50 ms and returns -1, which keeps a polling
				// reader from spinning.
				if(_deviceHandle == IntPtr.Zero)
					_waitingForDevice.WaitOne(50);
				else
					result = usb_read_raw(_deviceHandle, data, length);
				return result;
			}
			finally
			{
				_locker.ExitReadLock();
			}
		}

		public void Close()
		{
            try 
			{
				_locker.EnterWriteLock();
				if (_deviceHandle == IntPtr.Zero)
					return;
				usb_close(_deviceHandle);
				_deviceHandle = IntPtr.Zero;
				Trace.WriteLine("Connection closed");
			}
			finally
			{
				_locker.ExitWriteLock();
				// Runs after the lock is released. The handle is zero both after a real close and
				// when nothing was open, so UsbDisconnected fires in either case.
				if (_deviceHandle == IntPtr.Zero)
					UsbDisconnected?.Invoke();
			}
		}

		[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
		private static extern bool usb_is_available(int vid, int pid);
		[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
		private static extern int usb_init();
		[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr usb_open(int vid, int pid);
		[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
		private static extern int usb_write_raw(IntPtr device, byte[] data, int size);
		[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
		private static extern int usb_read_raw(IntPtr device, byte[] data, int size);
		[DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
		private static extern int usb_close(IntPtr device);

		/// <summary>
		/// With the default 10 retries and no device present, Open is tried ten times with a wait
		/// of up to one second after each try, about ten seconds in all. The loop stops at the
		/// first success.
		/// </summary>
		public void Reconnect(int retries = 10)
		{
			Trace.WriteLine ("Reconnecting");
			Close();
			for (int i = 0; i < retries; i++)
			{
				if (Open())
					break;
				_waitingForDevice.WaitOne(1000);
			}
		}
	}
}
