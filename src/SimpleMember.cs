/*
 * Holds two strings, S1 and S2, through plain properties that start null and accept any value.
 */
using System.Runtime.InteropServices;

namespace Ralvonia.HostComms
{
	[ClassInterface(ClassInterfaceType.None)]
	public class SimpleMember : ISimpleMember
	{
		private string s1;
		private string s2;

		public string S1
		{
			get
			{
				return s1;
			}
			set
			{
				s1 = value;
			}
		}

		public string S2
		{
			get
			{
				return s2;
			}
			set
			{
				s2 = value;
			}
		}
	}
}
