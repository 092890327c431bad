/*
 * Adds a GetParent extension that finds a process's parent from its handle.
 */
using System.Diagnostics;

namespace Calbevia.DotNet.Extensions
{
	public static class ProcessExtensions
	{
		public static Process GetParent(this Process self)
		{
			return ParentProcessUtilities.GetParentProcess(self.Handle);
		}
	}
}
