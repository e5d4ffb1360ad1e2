using System.Runtime.InteropServices;


namespace BelneVel.Tas
{
	/// <summary>
	/// Reports whether Num Lock and Caps Lock are currently on or off.
	/// </summary>
	public class TasNumCaps
	{

		[DllImport("USER32.DLL")]
		public static extern bool GetKeyboardState(byte [] keystate);
 
		public TasNumCaps()
		{}

		/// <summary>
		/// Returns 1 when Num Lock is on, else 0.
		/// </summary>
		public byte GetCurrentNumKeyState()
		{
			// declare the keystate byte
			byte[] keys = new byte[256];
			
			//Retrieve the current keyboard state
			GetKeyboardState (keys);

			// A low-order bit of 1 marks a toggle key as on.
			if ((keys[0x90] & 0x01) == 0x01)
				return 1;

			return 0;
		}

		public byte GetCurrentCapsKeyState()
		{
			// declare the keystate byte
			byte[] keys = new byte[256];
			
			//Retrieve the current keyboard state
			GetKeyboardState (keys);

			if ((keys[0x14] & 0x01) == 1)
				return 1;
			return 0;
		} // end of getCurrentCapsKeyState()
	}
}
