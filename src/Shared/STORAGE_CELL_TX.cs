/*
 * Gives each stored setting a numeric cell position, so code can name a cell and cast it to its
 * int index. Members ascend in value, and a member's value minus the previous one gives the room
 * before it.
 */
using System . Collections . Generic;
using System . Linq;
using System . Text;

namespace Shared
{
    public enum STORAGE_CELL_TX
    {
        /// <summary>
        /// Being zero, this is also the value of any unset STORAGE_CELL_TX variable.
        /// </summary>
        CONNECTION_TO = 0,
        RF_TABLE = 1, RF_FREQ = 2,
        RF_PWR = 4, VIDEO_IN = 5,
        ECO_ID = 6,
        LINK_MODE = 8,
        PRINTOUT_MASK = 9,
        REGISTRATION_NUM_BUTTONS = 14,
        AUDIO_SELECT = 15,
        USB_WAIT_ENUM_TIME = 16,
        EXCLUSIVE_REGISTRATION_CODE = 17,
        HOST_AUX_MODE = 22,
        APP_UART_BAUD_RATE = 23,
        SAVE_LAST_RF_REGION = 24,
        FB_DETECTION_MODE = 25,
        BUTTON_CONFIG = 26,
        CHANNEL_BANDWIDTH_MODE = 37,
        SBUS_RATE = 44,
        GAP_MODE = 50, PA_POWER_SUPPLY = 51,
        LOW_VOLTAGE_THRESHOLD = 52,
        ANTENNA_GAIN = 53,
        HW_CONF_EN = 54,
        /// <summary>
        /// HW_CONF_0 through HW_CONF_3 start six cells apart: 55, 61, 67, 73.
        /// </summary>
        HW_CONF_0 = 55,
        HW_CONF_1 = 61,
        /// <summary>
        /// SUB_REGION and HW_CONF_2 share 67, so they compare equal, and converting 67 back to a
        /// name may give either.
        /// </summary>
        SUB_REGION = 67,
        HW_CONF_2 = 67,
        HW_CONF_3 = 73,
        _3D_ENABLE = 79,
        EDID_CHECKSUM = 80,
        CEC_PHYSICAL_ADDRESS = 82,
        WIRELESS_BOARD_TYPE = 84,
        MAC_COMM_PROTOCOL = 85,
        AUDIO_LPCM_MODE = 86,
        DEEP_COLOR_EN_MODE = 88,
        STANDBY_VIDEO_TIMEOUT = 89,
        STANDBY_NETWORK_TIMEOUT = 90,
        STANDBY_MONITOR_TIMEOUT = 91,
        DFS_MODE = 92,
        UPLINNK_ANTENNA = 93,
        MAC_REGISTRATION_CLEANUP = 94,
        SINKS_ALLOWED = 95,
        EN_LINK_QUALITY = 96,
        LINK_DROP_ALERT_DL_POOR_THRES = 97,
        LINK_QUALITY_THRES = 98,
        LINK_DROP_ALERT_UL_POOR_THRES = 99,
        LINK_DROP_ALERT_UL_BAD_THRES = 100,
        /// <summary>
        /// Four cells, 101 to 104, before OBDAFEN_PACKAGE_VERSION at 105.
        /// </summary>
        CONFIGURATION_VERSION = 101, // 32 bits HD- and FW versions to be sent to the receiver
        /// <summary>
        /// This leaves four cells, 105 to 108, before RSVD2 at 109.
        /// </summary>
        OBDAFEN_PACKAGE_VERSION = 105, // 32 bits HD- and FW versions to be stored in the flash
        RSVD2 = 109,
        POWER_TABLE = 118,
        FINE_ANTENNAS = 124,
        FRAME_BUFFER = 125,
        PHYS_ANTENNAS = 126,
        RSVD3 = 127,
        TPC_BYPASS = 156,
        RCP_RESET_FLAG = 157,
        IS_FW_BURNING = 158,
        RSVD4 = 159,
        QUERY_TO = 186,
        SRCDB_LAST_CON_SRC_NAME = 188,
        SRCDB_LAST_CON_SRC = 198,
        REGISTRATION_TIMEOUT = 204,
        /// <summary>
        /// The four LOCAL_SUBDEV entries start 20 cells apart, 206 to 266, with HDCP_RID_LIST
        /// following at 286.
        /// </summary>
        LOCAL_SUBDEV0 = 206,
        LOCAL_SUBDEV1 = 226,
        LOCAL_SUBDEV2 = 246,
        LOCAL_SUBDEV3 = 266,
        /// <summary>
        /// Cells 286 to 333, 48 in all, lie between this and RSVD5.
        /// </summary>
        HDCP_RID_LIST = 286,
        RSVD5 = 334
    };
}
