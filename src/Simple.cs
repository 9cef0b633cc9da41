/*
 * Collects ISimpleMember objects in a private list and makes preset members.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Ralvonia.HostComms
{
    [ClassInterface(ClassInterfaceType.None)]
    public class Simple : ISimple
    {
        private List<ISimpleMember> members;

        public Simple()
        {
	        members = new List<ISimpleMember>();
	   }
	
	    public string Add ( ISimpleMember member )
	    {
	        members.Add(member);
	        return "Added";
	    }
	   
	    /// <summary>
	    /// The member made here is not added to the list; pass it to Add for that.
	    /// </summary>
	    public ISimpleMember Create()
	    {
	        SimpleMember member = new SimpleMember();
	        member.S1 = "Hello";
	        member.S2 = "C# World";
	        return member;
	    }
	}
}
