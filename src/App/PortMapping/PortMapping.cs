/*
 * Holds one port-mapping request and its outcome: fixed internal and requested ports and owner,
 * plus a mapped port and status that change only through internal setters, with each status change
 * reported to MappingRegistry.
 */
using Entries;
using Mappings;
using Owners;

namespace App.PortMapping
{
	public class PortMapping
	{
		/// <summary>
		/// Assigns fields directly, so creating an entry raises no change notice.
		/// </summary>
		public PortMapping( ushort internalPort, ushort requestedPort, MappingOwner owner )
		{
			this.internalPort = internalPort;
			this.requestedPort = requestedPort;
			this.owner = owner;
			// New entries start inactive, with mapped port 0.
			this.state = EntryStatus.Inactive;
		}
		
		public ushort GetInternalPort()
		{
			return this.internalPort;
		}
		
		public ushort GetRequestedPort()
		{
			return this.requestedPort;
		}
		
		public MappingOwner GetOwner()
		{
			return this.owner;
		}
		
		public ushort GetMappedPort()
		{
			return this.mappedPort;
		}
		
		public EntryStatus GetState()
		{
			return this.state;
		}
		
		/// <summary>
		/// Raises no notice; setting the port before SetState lets the notice raised there carry
		/// it.
		/// </summary>
		internal void SetMappedPort( ushort port )
		{
			this.mappedPort = port;
		}
		
		internal void SetState( EntryStatus newState )
		{
			// Setting the current status again is a no-op, so listeners see each transition once.
			if ( this.state != newState )
			{
				this.state = newState;
				if ( this.state == EntryStatus.Inactive )
				{
					// Leaving the mapped state clears the assigned port, so an inactive entry
					// always reports 0.
					this.mappedPort = 0;
				}
				MappingRegistry.GetInstance().NotifyMappingChanged( this );
			}
		}
		
		private ushort internalPort;

		private ushort mappedPort;

		private ushort requestedPort;

		private EntryStatus state;

		private MappingOwner owner;
	}
}
