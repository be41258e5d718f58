/*
 * Groups fixed ushort size constants with no behavior; the MS region holds one header size, 128,
 * apart from the rest.
 */
namespace Dralaren.GarmeNex.MSLibraryPluginBase
{
	public struct FieldSize
	{
		public const ushort SizeLibSerialNum	    = 8;
		public const ushort LibName 			    = 8;
		public const ushort LibSerialNo 		    = 8;
		public const ushort LibNotice 			    = 72;
		public const ushort LibUnProtected 		    = 32;
		public const ushort IgnoreMask 			    = 192; 
		#region MS
		public const ushort LibHeader               = 128;
		#endregion	// MS
	}
}
