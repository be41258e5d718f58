using System;

namespace Dralaren.GarmeNex.MSLibraryPluginBase
{
    /// <summary>
    /// Y-axis label
    /// </summary>
    public struct SpectrumOrdinateType
    {
        /// <summary>
        /// Codes are not contiguous, so the missing values are not valid Y types.
        /// </summary>
        public const ushort Y_TYPE_A 			=1;
        public const ushort Y_TYPE_PERCENTT  	=2;		// %T
        public const ushort Y_TYPE_PERCENTR 	=3;		// %R
        public const ushort Y_TYPE_KM 	    	=4;		// K/M
        public const ushort Y_TYPE_PAS			=6;
        public const ushort Y_TYPE_EGY			=8;
        public const ushort Y_TYPE_INT 	    	=21;	// Intensity
        public const ushort Y_TYPE_ARBY 	    =22;	// arbitrary unit
        public const ushort Y_TYPE_DGRS 	    =23;
    }

    /// <summary>
    /// Type of spectrum
    /// </summary>
    public struct SpectrumType
    {
        /// <summary>
        /// Spectrum type codes form a separate numbering from the Y-axis codes; the same unit can
        /// have different numbers in each, for example K/M is 20 here versus 4 among the Y-axis codes.
        /// </summary>
        public const ushort NicsTypeR   	    = 11;
        public const ushort NicsTypeLog1R 	    = 12;
        public const ushort NicsTypeT 		    = 16;
        public const ushort NicsTypeA	 	    = 17;
        public const ushort NicsTypeKM		    = 20;
        public const ushort NicsTypePAS			= 26;
        public const ushort NicsTypeRAMAN	    = 31;
    }
}
