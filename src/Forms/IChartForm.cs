/*
 * Declares how a chat form accepts received messages, either one at a time or as a batched list.
 */
using System.Collections.Generic;
using ESBasic;

namespace VELLENO.Forms
{
    /// <summary>
    /// 主窗体实现重闪动的接口。
    /// </summary>
    public interface IChartForm
    {
        void HandleReceivedMessage(List<Parameter<int, byte[], object>> MessageList);
        void HandleReceivedMessage(int informationType, byte[] info, object tag);

    }
}
