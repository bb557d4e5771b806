namespace StBoot
{
	/// <summary>
	/// The top-level <see href="https://www.st.com/resource/en/application_note/CD00167594.pdf#page=10">STM32 TTY bootloader commands</see>.
	/// </summary>
	public enum Commands : byte
	{
		/// <summary>
		/// Init the bootloader
		/// </summary>
		Init = 0x7F,
		/// <summary>
		/// Get bootloader commands supported
		/// </summary>
		Get = 0x00,
		/// <summary>
		/// Get the code read protection status
		/// </summary>
		GetProtection = 0x01,
		/// <summary>
		/// Get chip id
		/// </summary>
		GetId = 0x02,
		/// <summary>
		/// Read memory location
		/// </summary>
		ReadMemory = 0x11,
		/// <summary>
		/// Jump to specified memory address and execute code
		/// </summary>
		Go = 0x21,
		/// <summary>
		/// Write memory location
		/// </summary>
		WriteMemory = 0x31,
		/// <summary>
		/// Erase all memory (Depricated)
		/// </summary>
		EraseMemory = 0x43,
		/// <summary>
		/// Erase all memory
		/// </summary>
		ExtendedEraseMemory = 0x44,
		/// <summary>
		/// Enable write protection
		/// </summary>
		WriteProtect = 0x63,
		/// <summary>
		/// Disable write protection
		/// </summary>
		WriteUnprotect = 0x73,
		/// <summary>
		/// Enable code read protection
		/// </summary>
		ReadProtect = 0x82,
		/// <summary>
		/// Disable code read protection
		/// </summary>
		ReadUnprotect = 0x92
	}

	/// <summary>
	/// Standard responses.
	/// </summary>
	public enum Responses : byte
	{
		/// <summary>
		/// Acknowledge
		/// </summary>
		Ack = 0x79,
		/// <summary>
		/// Not acknowledge
		/// </summary>
		Nack = 0x1F
	}
}
