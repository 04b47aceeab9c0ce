namespace ManagedBass;

public delegate void SyncProcedure(int Handle, int Channel, int Data, IntPtr User);
