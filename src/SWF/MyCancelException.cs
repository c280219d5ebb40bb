/*
 * Exception subclass that adds no members, so only its type distinguishes it.
 */
using System;

namespace SWF
{
	public class MyCancelException : Exception
	{
		public MyCancelException()
		{
		}
	}
}
