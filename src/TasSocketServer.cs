using System.Net.Sockets;

namespace BelneVel.Tas
{
	// Die drei Event-Handler für die Client-Server-Kommunikation:
	// Ein Client hat sich verbunden
	public delegate void ConnectedDelegate(TasClient c);
	// Ein Client hat sich verabschiedet (oder wurde disconnected)
	public delegate void DisconnectedDelegate(TasClient c);
	// Es wurde eine neue Zeile vom Client empfangen
	public delegate void LineReceivedDelegate(TasClient c, string t);
}
