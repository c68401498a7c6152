/*
 * Numeric file control block state codes from 0 to 5. Because 0x03 equals 0x01|0x02, they act as
 * distinct values, not combinable bit flags.
 */
using System;

namespace PelleNex
{
    public class FCBState
    {
        public const UInt32 FCB_STATE_NONE = 0x00;
        public const UInt32 FCB_STATE_NEW = 0x01;		// New file to be uploaded
        public const UInt32 FCB_STATE_SYNCING = 0x02;
        public const UInt32 FCB_STATE_CACHED = 0x03;		// 拷贝到本地主机的cache目录
        public const UInt32 FCB_STATE_DELPENDING = 0x04;
        public const UInt32 FCB_STATE_SYS = 0x05;		// 系统保存的文件
    }
}
