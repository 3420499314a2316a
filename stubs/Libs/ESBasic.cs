// 替身：ESBasic（第三方基础库），只有本程序用到的 CbGeneric<T>（BoundObject.playAudio）和
// Parameter<T1, T2, T3>（IChartForm.HandleReceivedMessage）。
namespace ESBasic
{
    /// <summary>带一个参数的回调</summary>
    public delegate void CbGeneric<T>(T obj);

    /// <summary>三个值打成一包</summary>
    public class Parameter<T1, T2, T3>
    {
        public Parameter(T1 arg1, T2 arg2, T3 arg3)
        {
            Arg1 = arg1;
            Arg2 = arg2;
            Arg3 = arg3;
        }

        public T1 Arg1 { get; set; }
        public T2 Arg2 { get; set; }
        public T3 Arg3 { get; set; }
    }
}
