using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Calbevia.DotNet.Logging;

namespace Calbevia.DotNet.Wmi
{
	/// <summary>
	/// A holder for ManagementBaseObject instances that are to be disposed when the caller calls Dispose().
	/// </summary>
	public class ManagementObjectDisposer : IDisposable
	{
		/// <summary>
		/// Dispose of an object in the most appropriate way.
		/// </summary>
		/// <remarks>
		/// If the object is a ManagementBaseObject ManagementObject or ManagementObjectCollection it will
		/// be disposed in the / correct / way whereas Dispose() may not actually dispose it.
		/// </remarks>
		/// <param name="disposable">The object to be disposed.</param>
		public static void DisposeOne(IDisposable disposable)
		{
			if (disposable == null)
				return;

			// The cast binds the call to ManagementBaseObject's own Dispose rather than the
			// interface implementation, as the remarks require.
			ManagementBaseObject mgmt = disposable as ManagementBaseObject;
			if (mgmt != null)
			{
				mgmt.Dispose();
				return;
			}

			disposable.Dispose();
		}

		/// <summary>
		/// Dispose of the managed objects that were passed to Add() previously.
		/// </summary>
		public void Dispose()
		{
			Exception saved = null;
			// Objects are disposed in reverse order of adding. For an added collection, the
			// collection itself goes before its instances.
			foreach (IDisposable disposable in Enumerable.Reverse(m_Disposables))
			{
				// Nulls can be present because the IEnumerable overload of Add does not filter
				// them.
				if (disposable != null)
				{
					try
					{
						DisposeOne(disposable);
					} catch (Exception ex)
					{
						// Every object is still attempted. The first exception is rethrown at the
						// end, and later ones are only logged.
						if (saved == null)
							saved = ex;
						else
							Logger.Error(ex, "ManagementObjectDisposer.Dispose() - Swallowing exception when disposing.");
					}
				}
			}
			// The list is cleared before any rethrow, so a second Dispose does nothing and nothing
			// is disposed twice.
			m_Disposables.Clear();

			if (saved != null)
				throw saved;
		}

		/// <summary>
		/// Add the passed object to the list of objects to be disposed when this class is disposed.
		/// </summary>
		/// <remarks>
		/// If the object is a ManagementBaseObject ManagementObject or ManagementObjectCollection it will
		/// be disposed in the / correct / way whereas Dispose() may not actually dispose it.
		/// </remarks>
		/// <param name="disposable">The object that is to be disposed when this instance is disposed.</param>
		public void Add(IDisposable disposable)
		{
			// Nulls are ignored.
			if (disposable != null)
				m_Disposables.Add(disposable);
		}

		/// <summary>
		/// Add the passed collection of disposable objects to the list of objects to be disposed when this class is disposed.
		/// </summary>
		/// <remarks>
		/// If the object is a ManagementBaseObject ManagementObject or ManagementObjectCollection it will
		/// be disposed in the / correct / way whereas Dispose() may not actually dispose it.
		/// </remarks>
		/// <param name="disposables">The collection of objects that are to be disposed when this instance is disposed.</param>
		public void Add(IEnumerable<IDisposable> disposables)
		{
			if (disposables != null)
				m_Disposables.AddRange(disposables);
		}

		/// <summary>
		/// Add the passed collection of disposable objects to the list of objects to be disposed when this class is disposed.
		/// </summary>
		/// <remarks>
		/// If the object is a ManagementBaseObject ManagementObject or ManagementObjectCollection it will
		/// be disposed in the / correct / way whereas Dispose() may not actually dispose it.
		/// </remarks>
		/// <param name="disposables">The collection of objects that are to be disposed when this instance is disposed.</param>
		public void Add(ManagementObjectCollection disposables)
		{
			if (disposables == null)
				return;

			// Each instance is registered on its own, so instances are disposed along with the
			// collection that yielded them.
			foreach (ManagementBaseObject instance in disposables)
			{
				Add(instance);
			}
			m_Disposables.Add(disposables);
		}

		private List<IDisposable> m_Disposables = new List<IDisposable>();

		private static ILog Logger = LogManager.GetLogger(typeof(ManagementObjectDisposer));
	}
}
