/*
 * Orders BlockList objects by ascending blockId for ArrayList.Sort, using the difference of the
 * two ids as the comparison result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IPIProtocol.file;


/*!
 * <summary>
 *  File传输返回块比较类
 * </summary>
 */
namespace VELLENO.Manager.FileTransfer
{
    /// <summary>
    /// 用于排序返回文件传输块
    /// </summary>
    class BlockListComparer:IComparer
    {
        public int Compare(Object x, Object y)
        {
            return ((BlockList)x).blockId - ((BlockList)y).blockId;
        }
    } 
}
