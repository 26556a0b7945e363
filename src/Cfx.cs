using System.Runtime.InteropServices;

namespace dradaria.agent.framework.localAssetScanner
{
    /* 
    * Command header
    */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct QST_CMD_HEADER
    {
        /// <summary>
        /// Pack = 1 leaves no padding, so the header is exactly 5 bytes: a 1-byte code followed by
        /// two 2-byte lengths.
        /// </summary>
        public byte Command;                //Command code
        /// <summary>
        /// This length includes the 5 header bytes. A generic command with no parameters therefore
        /// has a length of 5.
        /// </summary>
        public ushort CommandLength;        //Total command size including header, maximum size 512
        public ushort ResponseLength;       //Total response size including header (can be zero)
    }

    /* 
    * Generic (no parameters) command
    */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct QST_GENERIC_CMD
    {
        /// <summary>
        /// Carries only the header. Its CommandLength equals the header size.
        /// </summary>
        public QST_CMD_HEADER Header;       //Command header
    };

    /* 
    * Generic response with only status
    */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct QST_GENERIC_RSP
    {
        /// <summary>
        /// Holds one of the status values defined at the end of SubsystemCommandCodes.
        /// </summary>
        public byte Status;                     //Command status code
    }

    /*
    * Response to QST_GET_SUBSYSTEM_CONFIG_PROFILE_CMD
    */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct QST_GET_SUBSYSTEM_CONFIG_PROFILE_RSP
    {
        /// <summary>
        /// Packed to 8 bytes. The field order and widths must match the controller's byte layout
        /// exactly.
        /// </summary>
        public byte Status;                     //Command status code
        /// <summary>
        /// This mask is 16 bits wide while the volt and fan masks are 8 bits. Bit n set means
        /// sensor n+1 is configured, so 0x0005 marks sensors 1 and 3.
        /// </summary>
        public ushort TempMonsConfigured;        //Sensor bit mask where 0 = not configured, 1 = configured
        public byte VoltMonitorsConfigured;      //Sensor bit mask where 0 = not configured, 1 = configured
        public byte FanMonitorsConfigured;       //Sensor bit mask where 0 = not configured, 1 = configured
        public ushort TempRespConfigured;        //Response unit bit mask where 0 = not configured, 1 = configured
        public byte FanCtrlConfigured;           //Response unit bit mask where 0 = not configured, 1 = configured
    }

    /* 
    * Response to QST_GET_SUBSYSTEM_STATUS_CMD
    */
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct QST_GET_SUBSYSTEM_STATUS_RSP
    {
        /// <summary>
        /// Its total size depends on the nested status, lock and config structures, which must also
        /// be packed for this layout to match.
        /// </summary>
        public byte Status;                     //Command status code
        public QST_SUBSYSTEM_STATUS SubsystemStatus;    //Subsystem status structure
        public QST_LOCK_MASK LockMask;                  //Lock status of each blade subsystem (in groups of 8)
        public QST_CONFIG_STATUS ConfigStatus;          //Identifies changes in the configuratio
    }


    /* Command codes for the QST microcontroller 
    */
    public static class SubsystemCommandCodes
    {
        /* Command to read the QSS status structure.  This includes the overall status(ok, events, warning, error)
         * 	of the monitors(fan, temp, volt) as well as the response units (fan control, temperature protection).  
         * The status of the memory subsystem monitors in the IOH are also returned.  The status is sent as
         * a reference to the beginning of each status structure and corresponds to the index of the first
         * field in the request command.
         */
        public const byte QST_GET_SUBSYSTEM_STATUS = 0x00;

        /* 
         * Command to retrieve the configuration of a specified subsystem. (generic subsystem configuration info)
         */
        public const byte QST_GET_SUBSYSTEM_CONFIG = 0x01;

        /* 
         * Command to retrieve the most recent sensor and response unit readings of a specified subsystem.
         */
        public const byte QST_GET_SUBSYSTEM_CONFIG_PROFILE = 0x02;

        /* 
         * Command to configure a subsystem.  
         */
        public const byte QST_SET_SUBSYSTEM_CONFIG = 0x03;

        /* 
         * Command to lock a subsystem for configuration via the MC
         */
        public const byte QST_LOCK_SUBSYSTEM = 0x04;

        /* 
         * Command to configure the CPU 1 status and polling
         * Polling can be disabled, or updated
         */
        public const byte QST_UPDATE_CPU_1_CONFIG = 0x05;
        /* 
         * Command to configure the CPU 2 status and polling
         * Polling can be disabled, or updated
         */
        public const byte QST_UPDATE_CPU_2_CONFIG = 0x06;
        /* 
         * Command to configure the CPU 3 status and polling
         * Polling can be disabled, or updated
         */
        public const byte QST_UPDATE_CPU_3_CONFIG = 0x07;
        /* 
         * Command to configure the CPU 4 status and polling
         * Polling can be disabled, or updated
         */
        public const byte QST_UPDATE_CPU_4_CONFIG = 0x08;
        /// <summary>
        /// One code per fan, numbered consecutively, so fan n uses 0x09 + (n - 1). For example, fan
        /// 8 is 0x10.
        /// </summary>
        public const byte QST_UPDATE_FAN_1_CONFIG = 0x09;
        public const byte QST_UPDATE_FAN_2_CONFIG = 0x0A;
        public const byte QST_UPDATE_FAN_3_CONFIG = 0x0B;
        public const byte QST_UPDATE_FAN_4_CONFIG = 0x0C;
        public const byte QST_UPDATE_FAN_5_CONFIG = 0x0D;
        public const byte QST_UPDATE_FAN_6_CONFIG = 0x0E;
        public const byte QST_UPDATE_FAN_7_CONFIG = 0x0F;
        public const byte QST_UPDATE_FAN_8_CONFIG = 0x10;



        /* 
         * Command to send pass-through commands to the sensor subsystem
         */
        public const byte QST_SST_PASS_THROUGH = 0x11;

        /* 
         * Command to get the latest subsystem update
         */
        public const byte QST_GET_TEMP_MON_UPDATE = 0x12;

        /* Temperature Monitor Configurations 
         */
        public const byte QST_GET_TEMP_MON_1_CONFIG = 0x13;
        /// <summary>
        /// The 12 temperature monitors use three consecutive blocks: config at 0x13 + (n-1),
        /// thresholds at 0x1F + (n-1), and reading at 0x2B + (n-1). Monitor 12 therefore uses 0x1E,
        /// 0x2A and 0x36.
        /// </summary>
        public const byte QST_GET_TEMP_MON_2_CONFIG = 0x14;
        public const byte QST_GET_TEMP_MON_3_CONFIG = 0x15;
        public const byte QST_GET_TEMP_MON_4_CONFIG = 0x16;
        public const byte QST_GET_TEMP_MON_5_CONFIG = 0x17;
        public const byte QST_GET_TEMP_MON_6_CONFIG = 0x18;
        public const byte QST_GET_TEMP_MON_7_CONFIG = 0x19;
        public const byte QST_GET_TEMP_MON_8_CONFIG = 0x1A;
        public const byte QST_GET_TEMP_MON_9_CONFIG = 0x1B;
        public const byte QST_GET_TEMP_MON_10_CONFIG = 0x1C;
        public const byte QST_GET_TEMP_MON_11_CONFIG = 0x1D;
        public const byte QST_GET_TEMP_MON_12_CONFIG = 0x1E;
        public const byte QST_SET_TEMP_MON_1_THRESHOLDS = 0x1F;
        public const byte QST_SET_TEMP_MON_2_THRESHOLDS = 0x20;
        public const byte QST_SET_TEMP_MON_3_THRESHOLDS = 0x21;
        public const byte QST_SET_TEMP_MON_4_THRESHOLDS = 0x22;
        public const byte QST_SET_TEMP_MON_5_THRESHOLDS = 0x23;
        public const byte QST_SET_TEMP_MON_6_THRESHOLDS = 0x24;
        public const byte QST_SET_TEMP_MON_7_THRESHOLDS = 0x25;
        public const byte QST_SET_TEMP_MON_8_THRESHOLDS = 0x26;
        public const byte QST_SET_TEMP_MON_9_THRESHOLDS = 0x27;
        public const byte QST_SET_TEMP_MON_10_THRESHOLDS = 0x28;
        public const byte QST_SET_TEMP_MON_11_THRESHOLDS = 0x29;
        public const byte QST_SET_TEMP_MON_12_THRESHOLDS = 0x2A;
        public const byte QST_SET_TEMP_MON_1_READING = 0x2B;
        public const byte QST_SET_TEMP_MON_2_READING = 0x2C;
        public const byte QST_SET_TEMP_MON_3_READING = 0x2D;
        public const byte QST_SET_TEMP_MON_4_READING = 0x2E;
        public const byte QST_SET_TEMP_MON_5_READING = 0x2F;
        public const byte QST_SET_TEMP_MON_6_READING = 0x30;
        public const byte QST_SET_TEMP_MON_7_READING = 0x31;
        public const byte QST_SET_TEMP_MON_8_READING = 0x32;
        public const byte QST_SET_TEMP_MON_9_READING = 0x33;
        public const byte QST_SET_TEMP_MON_10_READING = 0x34;
        public const byte QST_SET_TEMP_MON_11_READING = 0x35;
        public const byte QST_SET_TEMP_MON_12_READING = 0x36;

        /* Fan Monitor Configurations 
         */
        public const byte QST_GET_FAN_MON_UPDATE = 0x37;
        /// <summary>
        /// Each of the four 8-code blocks follows directly after the previous one, so monitor n in
        /// a block is that block's base + (n - 1).
        /// </summary>
        public const byte QST_GET_FAN_MON_1_CONFIG = 0x38;
        public const byte QST_GET_FAN_MON_2_CONFIG = 0x39;
        public const byte QST_GET_FAN_MON_3_CONFIG = 0x3A;
        public const byte QST_GET_FAN_MON_4_CONFIG = 0x3B;
        public const byte QST_GET_FAN_MON_5_CONFIG = 0x3C;
        public const byte QST_GET_FAN_MON_6_CONFIG = 0x3D;
        public const byte QST_GET_FAN_MON_7_CONFIG = 0x3E;
        public const byte QST_GET_FAN_MON_8_CONFIG = 0x3F;
        public const byte QST_SET_FAN_MON_1_THRESHOLDS = 0x40;
        public const byte QST_SET_FAN_MON_2_THRESHOLDS = 0x41;
        public const byte QST_SET_FAN_MON_3_THRESHOLDS = 0x42;
        public const byte QST_SET_FAN_MON_4_THRESHOLDS = 0x43;
        public const byte QST_SET_FAN_MON_5_THRESHOLDS = 0x44;
        public const byte QST_SET_FAN_MON_6_THRESHOLDS = 0x45;
        public const byte QST_SET_FAN_MON_7_THRESHOLDS = 0x46;
        public const byte QST_SET_FAN_MON_8_THRESHOLDS = 0x47;
        public const byte QST_ENABLE_FAN_MON_1 = 0x48;
        public const byte QST_ENABLE_FAN_MON_2 = 0x49;
        public const byte QST_ENABLE_FAN_MON_3 = 0x4A;
        public const byte QST_ENABLE_FAN_MON_4 = 0x4B;
        public const byte QST_ENABLE_FAN_MON_5 = 0x4C;
        public const byte QST_ENABLE_FAN_MON_6 = 0x4D;
        public const byte QST_ENABLE_FAN_MON_7 = 0x4E;
        public const byte QST_ENABLE_FAN_MON_8 = 0x4F;
        public const byte QST_DISABLE_FAN_MON_1 = 0x50;
        public const byte QST_DISABLE_FAN_MON_2 = 0x51;
        public const byte QST_DISABLE_FAN_MON_3 = 0x52;
        public const byte QST_DISABLE_FAN_MON_4 = 0x53;
        public const byte QST_DISABLE_FAN_MON_5 = 0x54;
        public const byte QST_DISABLE_FAN_MON_6 = 0x55;
        public const byte QST_DISABLE_FAN_MON_7 = 0x56;
        public const byte QST_DISABLE_FAN_MON_8 = 0x57;

        /* Voltage Monitor Configurations 
         */
        public const byte QST_GET_VOLT_MON_UPDATE = 0x58;
        /// <summary>
        /// Unlike the temperature monitors, the voltage monitors have only config and threshold
        /// blocks.
        /// </summary>
        public const byte QST_GET_VOLT_MON_1_CONFIG = 0x59;
        public const byte QST_GET_VOLT_MON_2_CONFIG = 0x5A;
        public const byte QST_GET_VOLT_MON_3_CONFIG = 0x5B;
        public const byte QST_GET_VOLT_MON_4_CONFIG = 0x5C;
        public const byte QST_GET_VOLT_MON_5_CONFIG = 0x5D;
        public const byte QST_GET_VOLT_MON_6_CONFIG = 0x5E;
        public const byte QST_GET_VOLT_MON_7_CONFIG = 0x5F;
        public const byte QST_GET_VOLT_MON_8_CONFIG = 0x60;
        public const byte QST_SET_VOLT_MON_1_THRESHOLDS = 0x61;
        public const byte QST_SET_VOLT_MON_2_THRESHOLDS = 0x62;
        public const byte QST_SET_VOLT_MON_3_THRESHOLDS = 0x63;
        public const byte QST_SET_VOLT_MON_4_THRESHOLDS = 0x64;
        public const byte QST_SET_VOLT_MON_5_THRESHOLDS = 0x65;
        public const byte QST_SET_VOLT_MON_6_THRESHOLDS = 0x66;
        public const byte QST_SET_VOLT_MON_7_THRESHOLDS = 0x67;
        public const byte QST_SET_VOLT_MON_8_THRESHOLDS = 0x68;

        /* Fan Control Configurations 
         */
        public const byte QST_GET_FAN_CTRL_UPDATE = 0x69;
        /// <summary>
        /// Each block has 8 entries: duty codes start at 0x72 and auto codes at 0x7A.
        /// </summary>
        public const byte QST_GET_FAN_CTRL_1_CONFIG = 0x6A;
        public const byte QST_GET_FAN_CTRL_2_CONFIG = 0x6B;
        public const byte QST_GET_FAN_CTRL_3_CONFIG = 0x6C;
        public const byte QST_GET_FAN_CTRL_4_CONFIG = 0x6D;
        public const byte QST_GET_FAN_CTRL_5_CONFIG = 0x6E;
        public const byte QST_GET_FAN_CTRL_6_CONFIG = 0x6F;
        public const byte QST_GET_FAN_CTRL_7_CONFIG = 0x70;
        public const byte QST_GET_FAN_CTRL_8_CONFIG = 0x71;
        public const byte QST_SET_FAN_CTRL_1_DUTY = 0x72;
        public const byte QST_SET_FAN_CTRL_2_DUTY = 0x73;
        public const byte QST_SET_FAN_CTRL_3_DUTY = 0x74;
        public const byte QST_SET_FAN_CTRL_4_DUTY = 0x75;
        public const byte QST_SET_FAN_CTRL_5_DUTY = 0x76;
        public const byte QST_SET_FAN_CTRL_6_DUTY = 0x77;
        public const byte QST_SET_FAN_CTRL_7_DUTY = 0x78;
        public const byte QST_SET_FAN_CTRL_8_DUTY = 0x79;
        public const byte QST_SET_FAN_CTRL_1_AUTO = 0x7A;
        public const byte QST_SET_FAN_CTRL_2_AUTO = 0x7B;
        public const byte QST_SET_FAN_CTRL_3_AUTO = 0x7C;
        public const byte QST_SET_FAN_CTRL_4_AUTO = 0x7D;
        public const byte QST_SET_FAN_CTRL_5_AUTO = 0x7E;
        public const byte QST_SET_FAN_CTRL_6_AUTO = 0x7F;
        public const byte QST_SET_FAN_CTRL_7_AUTO = 0x80;
        public const byte QST_SET_FAN_CTRL_8_AUTO = 0x81;

        /// <summary>
        /// The codes continue without gaps up to 0x8D, the highest command code.
        /// </summary>
        public const byte QST_GET_CPU_1_CONFIG_UPDATE = 0x82;
        public const byte QST_GET_CPU_2_CONFIG_UPDATE = 0x83;
        public const byte QST_GET_CPU_3_CONFIG_UPDATE = 0x84;
        public const byte QST_GET_CPU_4_CONFIG_UPDATE = 0x85;
        public const byte QST_GET_FAN_1_CONFIG_UPDATE = 0x86;
        public const byte QST_GET_FAN_2_CONFIG_UPDATE = 0x87;
        public const byte QST_GET_FAN_3_CONFIG_UPDATE = 0x88;
        public const byte QST_GET_FAN_4_CONFIG_UPDATE = 0x89;
        public const byte QST_GET_FAN_5_CONFIG_UPDATE = 0x8a;
        public const byte QST_GET_FAN_6_CONFIG_UPDATE = 0x8b;
        public const byte QST_GET_FAN_7_CONFIG_UPDATE = 0x8c;
        public const byte QST_GET_FAN_8_CONFIG_UPDATE = 0x8d;


        /* Last code and special code(s) 
         */
        public const byte QST_LAST_CMD_CODE = QST_GET_FAN_8_CONFIG_UPDATE;

        /* Command status values 
         */
        public const byte QST_CMD_SUCCESSFUL = 0x00;   //Command successful
        public const byte QST_CMD_REJECTED_UNSUPPORTED = 0x01;   //Command reject - unsupported command code
        public const byte QST_CMD_REJECTED_LOCKED = 0x02;   //Command rejected - field(s) locked
        public const byte QST_CMD_REJECTED_PARAMETER = 0x03;   //Command rejected - parameter error (out of range, wrong type, etc.)
        /// <summary>
        /// Rejections (0x01-0x04, 0x09-0x0B) come from a check of the command itself. Failures
        /// (0x05-0x08) mean the command was accepted but could not complete.
        /// </summary>
        public const byte QST_CMD_REJECTED_VERSION = 0x04;   //Command rejected - header version not supported
        public const byte QST_CMD_FAILED_COMM_ERROR = 0x05;   //Command failed due to communication error
        public const byte QST_CMD_FAILED_SENSOR_ERROR = 0x06;   //Command failed due to sensor error
        public const byte QST_CMD_FAILED_NO_MEMORY = 0x07;   //Command failed due to insufficient memory
        public const byte QST_CMD_FAILED_NO_RESOURCES = 0x08;   //Command failed due to insufficient resource
        public const byte QST_CMD_REJECTED_INVALID = 0x09;   //Command rejected - code, packet size, or parameters are invalid
        /// <summary>
        /// The size checks compare against the CommandLength and ResponseLength values in the
        /// header.
        /// </summary>
        public const byte QST_CMD_REJECTED_CMD_SIZE = 0x0A;   //Command rejected - command size is invalid
        public const byte QST_CMD_REJECTED_RSP_SIZE = 0x0B;   //Command rejected - response size is invalid
    }
}
