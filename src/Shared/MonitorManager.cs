/*
 * Numeric tables for the device side of the app: region codes, plus two separate numberings of
 * configuration storage for each of RX and TX. The STORAGE_CELL_ID enums are compact, mostly
 * sequential indexes, while STORAGE_CELL_RX and the STORAGE_CELL_ADDRESS enums hold larger values
 * that, in STORAGE_CELL_RX, step by each field's byte size. The same setting therefore has
 * different numbers in the two schemes: CONFIGURATION_VERSION is 16 as an RX ID but 59 as an RX
 * cell, so a value from one enum must never be used as the other.
 */
namespace Shared
{
    /// <summary>
    /// Every member has an explicit value, so reordering lines changes nothing, but changing a
    /// number changes the code it stands for.
    /// </summary>
    public enum Region
    {
        //Generic regions (All rx types)
        UNKNOWN = -1,
        /// <summary>
        /// Generic regions run contiguously from 0 to 6 after UNKNOWN at -1.
        /// </summary>
        US = 0,
        EURO = 1,
        JAPAN = 2,
        AUSTRALIA = 3,
        CANADA = 4,
        CHINA = 5,
        KOREA = 6,

        //Special Regions
        FIXED_DEMO = 9,
        /// <summary>
        /// Special regions continue contiguously to 21 from FIXED_DEMO at 9; 7 and 8 are not used.
        /// </summary>
        FIXED_US_INDOOR = 10,
        FIXED_US_OUTDOOR = 11,
        FIXED_US_FCC_14_30 = 12,
        FIXED_EUROPE_INDOOR = 13,
        FIXED_EUROPE_OUTDOOR = 14,
        FIXED_EUROPE_SRD = 15,
        FIXED_JAPAN_INDOOR = 16,
        FIXED_JAPAN_OUTDOOR = 17,
        FIXED_AUSTRALIA_INDOOR = 18,
        FIXED_AUSTRALIA_OUTDOOR = 19,
        FIXED_CANADA_INDOOR = 20,
        /// <summary>
        /// After this, INDUSTRIAL jumps to 24, leaving 22 and 23 unassigned.
        /// </summary>
        FIXED_CANADA_OUTDOOR = 21,

        //Industrial (reserved)
        INDUSTRIAL = 24,
    }

    #region STORAGE_CELL_ADDRESS_RX
    /// <summary>
    /// Both values repeat STORAGE_CELL_RX entries: CONFIGURATION_VERSION matches cell 59 and POWER
    /// matches RF_PWR at 4.
    /// </summary>
    public enum STORAGE_CELL_ADDRESS_RX
    {
        CONFIGURATION_VERSION = 59,
        POWER = 4,
    }
    #endregion STORAGE_CELL_ADDRESS_RX

    #region STORAGE_CELL_ADDRESS_TX
    /// <summary>
    /// POWER shares 4 with the RX table, but CONFIGURATION_VERSION is 101 here against 59 for RX,
    /// so the side must be known before choosing an address.
    /// </summary>
    public enum STORAGE_CELL_ADDRESS_TX
    {
        POWER = 4, // Power
        CONFIGURATION_VERSION = 101, // Configuration version
    }
    #endregion STORAGE_CELL_ADDRESS_TX

    #region STORAGE_CELL_ID_RX
    /// <summary>
    /// Members without an explicit value take the previous value plus one, so inserting a line
    /// shifts every later member until the next explicit assignment; the trailing number comments
    /// must then be updated by hand.
    /// </summary>
    public enum STORAGE_CELL_ID_RX
    {
        UNDEFINE = -1,

        CONNECTION_TO,	    //0	
        RF_TABLE,                //1
        /// <summary>
        /// Set to 3, so 2 is skipped on the RX side, and ECO_ID becomes 4 by counting on.
        /// </summary>
        RF_PWR = 3,               //3
        ECO_ID,                    //4
        LINK_MODE,               //5
        DEEP_COLOR_EN_MODE,	    //6
        _3D_ENABLE,				//7
        USB_WAIT_ENUM_TIME,		//8
        EXCLUSIVE_REGISTRATION_CODE,//9
        HOST_AUX_MODE,				//10
        APP_UART_BAUD_RATE,		//11
        SAVE_LAST_RF_REGION,		//12
        BUTTON_CONFIG,			//13
        GAP_MODE,					//14
        PA_POWER_SUPPLY,			//15
        /// <summary>
        /// 16 here as an index, unlike the 59 used for the same setting in STORAGE_CELL_RX.
        /// </summary>
        CONFIGURATION_VERSION,    //16
        OBDAFEN_PACKAGE_VERSION,	//17
        RSVD1,					//18
        DFS_MODE,					//19
        EN_LINK_DROP_ALERT,		//20
        LINK_DROP_ALERT_DL_BAD_THRES,//21
        FREQ_BLOCK,				//22
        TPC_BYPASS,				//23
        QUERY_PERIOD_TO,			//24
        FREQUENCY_SENSE_THRESHOLD,//25
        GPIO_CONFIGURATION,		//26
        /// <summary>
        /// Restarts numbering at 28, leaving 27 unused; the members after it count 29 to 49.
        /// </summary>
        UL_FEC = 28,				//28
        STANDBY_NETWORK_TIMEOUT,	//29
        ULCP_REPETITION,			//30
        DFS_DELAY,				//31
        DFS_CAC_GAIN,				//32
        MULTICAST_JOIN,			//33
        DFS_GAP_TO,				//34
        RSVD2,					//35
        DDR_TERMINATION,			//36
        CURRENT_LANGUAGE,			//37
        CONNECTING_ABORT,			//38
        OSD_CONNECTED_TO_DURATION,//39
        DELAY_BEFORE_WAIT_FOR_FREQ,//40
        POWERDOWN_DELAY,			//41
        BLANK_MODE_EN,			//42
        CCU_MODE,					//43
        FORCE_BLANK_MODE_FORMAT,	//44
        QUERY_RETRIES,			//45
        SCREENSAVER_ENABLE,		//46
        REGISTRATION_CONFIRMATION,//47
        DELETE_OLDEST_DEVICE,		//48
        SOURCE_NAME_ENABLE,		//49
        /*OSD mapping - DO NOT change*/
        VIEW_MODE = 54,			//54
        /// <summary>
        /// Implicitly 55, one past VIEW_MODE at 54; 50 to 53 are unassigned.
        /// </summary>
        MESSAGE_BOX_LOCATION,		//55
    }
    #endregion STORAGE_CELL_ID_RX

    #region STORAGE_CELL_ID_TX
    /// <summary>
    /// Unlike the RX list, 0 to 26 run without a gap here and include RF_FREQ at 2, so the same
    /// name can carry different indexes on the two sides.
    /// </summary>
    public enum STORAGE_CELL_ID_TX
    {
        UNDEFINE = -1,

        CONNECTION_TO,	    //0	
        RF_TABLE,                //1
        RF_FREQ,                 //2
        RF_PWR,                   //3
        ECO_ID,                    //4
        LINK_MODE,               //5
        DEEP_COLOR_EN_MODE,	    //6
        _3D_ENABLE,				//7
        USB_WAIT_ENUM_TIME,		//8
        EXCLUSIVE_REGISTRATION_CODE,//9
        HOST_AUX_MODE,				//10
        APP_UART_BAUD_RATE,		//11
        SAVE_LAST_RF_REGION,		//12
        BUTTON_CONFIG,			//13
        GAP_MODE,					//14
        PA_POWER_SUPPLY,			//15
        CONFIGURATION_VERSION,    //16
        OBDAFEN_PACKAGE_VERSION,	//17
        RSVD2,					//18
        DFS_MODE,					//19
        EN_LINK_DROP_ALERT,		//20
        LINK_DROP_ALERT_DL_BAD_THRES,//21
        FREQ_BLOCK,				//22
        TPC_BYPASS,				//23
        QUERY_TO,					//24
        FREE_FREQUENCY_SENSE_THRESHOLD,//25
        GPIO_CONFIGURATION,		//26
        /// <summary>
        /// Jumps to 29, leaving 27 and 28 unused; the members after it count on to
        /// REGISTRATION_TIMEOUT at 47.
        /// </summary>
        STANDBY_NETWORK_TIMEOUT = 29,	//29
        DL_FEC,					//30
        HADAMARD_CONFIGURATION,	//31
        STANDBY_VIDEO_TIMEOUT,	//32
        STANDBY_MONITOR_TIMEOUT,	//33
        LOW_VOLTAGE_THRESHOLD,	//34
        ANTENNA_GAIN,				//35
        AUDIO_LPCM_MODE,			//36
        CHANNEL_BANDWIDTH_MODE,	//37
        UPLINNK_ANTENNA,			//38
        SINKS_ALLOWED,			//39
        FINE_ANTENNAS,			//40
        FRAME_BUFFER,				//41
        FB_DETECTION_MODE,		//42
        PHYS_ANTENNAS,			//43
        SBUS_RATE_USEC,			//44
        SBUS_FORMAT,				//45
        REGISTRATION_NUM_BUTTONS,	//46
        REGISTRATION_TIMEOUT,		//47

        /// <summary>
        /// Stands alone at 67, outside both sequential runs.
        /// </summary>
        SUB_REGION = 67,
        /// <summary>
        /// The next two members carry no comment but count on implicitly:
        /// SBUS_FAILSAFE_CH_UPDATE_TYPE is 91 and SBUS_FAILSAFE_CHANNELS_DATA is 92.
        /// </summary>
        SBUS_FAILSAFE_TIMEOUT_SEC = 90,
        SBUS_FAILSAFE_CH_UPDATE_TYPE,
        SBUS_FAILSAFE_CHANNELS_DATA,
    }
    #endregion STORAGE_CELL_ID_TX

    #region STORAGE_CELL_RX
    /// <summary>
    /// Every value is explicit; where the trailing comments give sizes, each field starts where the
    /// one before it ends, so a new entry must not fall inside an existing field's bytes.
    /// </summary>
    public enum STORAGE_CELL_RX
    {
        CONNECTION_TO = 0,
        RF_TABLE = 1,
        RF_FREQ = 2,
        RF_PWR = 4,
        ECO_ID = 5,
        LINK_MODE = 7,
        PRINTOUT_MASK = 8,
        POWERDOWN_DELAY = 13,
        _3D_ENABLE = 14,
        DEEP_COLOR_EN_MODE = 15,
        BLANK_MODE_EN = 16,
        USB_WAIT_ENUM_TIME = 17,
        EXCLUSIVE_REGISTRATION_CODE = 18,
        CCU_MODE = 23,
        FORCE_BLANK_MODE_FORMAT = 24,
        HOST_AUX_MODE = 25,
        APP_UART_BAUD_RATE = 26,
        SAVE_LAST_RF_REGION = 27,
        QUERY_RETRIES = 28,
        SCREENSAVER_ENABLE = 29,
        BUTTON_CONFIG = 30,
        REGISTRATION_CONFIRMATION = 54,
        DELETE_OLDEST_DEVICE = 55,
        SOURCE_NAME_ENABLE = 56,
        GAP_MODE = 57,
        PA_POWER_SUPPLY = 58,
        CONFIGURATION_VERSION = 59,
        OBDAFEN_PACKAGE_VERSION = 63,
        RSVD1 = 67,
        WIRELESS_BOARD_TYPE = 81,
        MAC_COMM_PROTOCOL = 82,
        DFS_DELAY = 83,
        STANDBY_NETWORK_TIMEOUT = 85,
        DFS_MODE = 86,
        DFS_CAC_GAIN = 87,
        MULTICAST_JOIN = 89,
        M_B_MODE_ANA = 90,
        DFS_GAP_TO = 91,
        EN_LINK_QUALITY = 93,
        LINK_DROP_ALERT_DL_POOR_THRES = 94,
        LINK_QUALITY_THRES = 95,
        LINK_DROP_ALERT_UL_POOR_THRES = 96,
        LINK_DROP_ALERT_UL_BAD_THRES = 97,
        RSVD2 = 98,
        POWER_TABLE = 111,
        DDR_TERMINATION = 117,
        RSVD3 = 118,
        TPC_BYPASS = 156,
        CURRENT_LANGUAGE = 157,
        CONNECTING_ABORT = 158,
        OSD_CONNECTED_TO_DURATION = 159,
        QUERY_PERIOD_TO = 161,
        SRCDB_LAST_CON_SRC_NAME = 163,
        SRCDB_LAST_CON_SRC = 173,
        SRCDB_SOURCES_NUM = 179,
        RSVD4 = 180,
        LAST_VID_FORMAT = 190,
        /// <summary>
        /// Four 6-byte MAC-ID fields: 191, 197, 203, 209; the last ends at 215, where DEV0_NAME
        /// begins.
        /// </summary>
        DEV0_MACID = 191,				// 191 (6 bytes), MAC-ID Device 0
        DEV1_MACID = 197,				// 197 (6 bytes), MAC-ID Device 1
        DEV2_MACID = 203,				// 203 (6 bytes), MAC-ID Device 2
        DEV3_MACID = 209,				// 209 (6 bytes), MAC-ID Device 3

        /// <summary>
        /// Four 10-byte names: 215 + 10 = 225 and so on, until 245 + 10 = 255 starts the sub-device
        /// names.
        /// </summary>
        DEV0_NAME = 215,				// 215 (10 bytes), Dev0_Name
        DEV1_NAME = 225,				// 225 (10 bytes), Dev1_Name
        DEV2_NAME = 235,				// 235 (10 bytes), Dev2_Name
        DEV3_NAME = 245,				// 245 (10 bytes), Dev3_Name

        /// <summary>
        /// Each device owns four 10-byte sub-device names, 40 bytes per device, so DEV1's block
        /// starts at 255 + 40 = 295.
        /// </summary>
        DEV0_SUBDEV0_NAME = 255,		// 255 (10 bytes), Dev0_SubDev0_Name
        DEV0_SUBDEV1_NAME = 265,        // 265 (10 bytes), Dev0_SubDev1_Name
        DEV0_SUBDEV2_NAME = 275,		// 275 (10 bytes), Dev0_SubDev2_Name
        DEV0_SUBDEV3_NAME = 285,		// 285 (10 bytes), Dev0_SubDev3_Name

        DEV1_SUBDEV0_NAME = 295,		// 295 (10 bytes), Dev1_SubDev0_Name
        DEV1_SUBDEV1_NAME = 305,		// 305 (10 bytes), Dev1_SubDev1_Name
        DEV1_SUBDEV2_NAME = 315,		// 315 (10 bytes), Dev1_SubDev2_Name
        DEV1_SUBDEV3_NAME = 325,		// 325 (10 bytes), Dev1_SubDev3_Name

        DEV2_SUBDEV0_NAME = 335,		// 335 (10 bytes), Dev2_SubDev0_Name
        DEV2_SUBDEV1_NAME = 345,		// 345 (10 bytes), Dev2_SubDev1_Name
        DEV2_SUBDEV2_NAME = 355,		// 355 (10 bytes), Dev2_SubDev2_Name
        DEV2_SUBDEV3_NAME = 365,		// 365 (10 bytes), Dev2_SubDev3_Name

        DEV3_SUBDEV0_NAME = 375,		// 375 (10 bytes), Dev3_SubDev0_Name
        DEV3_SUBDEV1_NAME = 385,		// 385 (10 bytes), Dev3_SubDev1_Name
        DEV3_SUBDEV2_NAME = 395,		// 395 (10 bytes), Dev3_SubDev2_Name
        DEV3_SUBDEV3_NAME = 405,		// 405 (10 bytes), Dev3_SubDev3_Name
        /// <summary>
        /// Four 20-byte local fields follow DEV3_SUBDEV3_NAME (405 + 10 = 415); 475 + 20 = 495 is
        /// where RSVD5 begins.
        /// </summary>
        LOCAL_SUBDEV0 = 415,			// 415 (20 bytes), local_subdev0
        LOCAL_SUBDEV1 = 435,            // 435 (20 bytes), local_subdev1
        LOCAL_SUBDEV2 = 455,			// 455 (20 bytes), local_subdev2
        LOCAL_SUBDEV3 = 475,			// 475 (20 bytes), local_subdev3
        /// <summary>
        /// The next entry is at 591, so 495 to 590 (96 bytes) carry no named field.
        /// </summary>
        RSVD5 = 495,

        /// <summary>
        /// Devices 4 to 7 repeat the layout of devices 0 to 3 shifted by 400: DEV4_MACID 591 = 191
        /// + 400, DEV4_NAME 615 = 215 + 400, DEV4_SUBDEV0_NAME 655 = 255 + 400.
        /// </summary>
        DEV4_MACID = 591,				// 591 (6 bytes), MAC-ID Device 4
        DEV5_MACID = 597,				// 597 (6 bytes), MAC-ID Device 5
        DEV6_MACID = 603,				// 603 (6 bytes), MAC-ID Device 6
        DEV7_MACID = 609,				// 609 (6 bytes), MAC-ID Device 7

        DEV4_NAME = 615,				// 615 (10 bytes), Dev4_Name
        DEV5_NAME = 625,				// 625 (10 bytes), Dev5_Name
        DEV6_NAME = 635,				// 635 (10 bytes), Dev6_Name
        DEV7_NAME = 645,				// 645 (10 bytes), Dev7_Name

        DEV4_SUBDEV0_NAME = 655,		// 655 (10 bytes), Dev4_SubDev0_Name
        DEV4_SUBDEV1_NAME = 665,        // 665 (10 bytes), Dev4_SubDev1_Name
        DEV4_SUBDEV2_NAME = 675,		// 675 (10 bytes), Dev4_SubDev2_Name
        DEV4_SUBDEV3_NAME = 685,		// 685 (10 bytes), Dev4_SubDev3_Name

        DEV5_SUBDEV0_NAME = 695,		// 695 (10 bytes), Dev5_SubDev0_Name
        DEV5_SUBDEV1_NAME = 705,		// 705 (10 bytes), Dev5_SubDev1_Name
        DEV5_SUBDEV2_NAME = 715,		// 715 (10 bytes), Dev5_SubDev2_Name
        DEV5_SUBDEV3_NAME = 725,		// 725 (10 bytes), Dev5_SubDev3_Name

        DEV6_SUBDEV0_NAME = 735,		// 735 (10 bytes), Dev6_SubDev0_Name
        DEV6_SUBDEV1_NAME = 745,		// 745 (10 bytes), Dev6_SubDev1_Name
        DEV6_SUBDEV2_NAME = 755,		// 755 (10 bytes), Dev6_SubDev2_Name
        DEV6_SUBDEV3_NAME = 765,		// 765 (10 bytes), Dev6_SubDev3_Name

        DEV7_SUBDEV0_NAME = 775,		// 775 (10 bytes), Dev7_SubDev0_Name
        DEV7_SUBDEV1_NAME = 785,		// 785 (10 bytes), Dev7_SubDev1_Name
        DEV7_SUBDEV2_NAME = 795,		// 795 (10 bytes), Dev7_SubDev2_Name
        /// <summary>
        /// The last field at 805 spans 10 bytes, so this layout ends at 815.
        /// </summary>
        DEV7_SUBDEV3_NAME = 805,		// 805 (10 bytes), Dev7_SubDev3_Name

    }
    
    #endregion STORAGE_CELL_RX
}
