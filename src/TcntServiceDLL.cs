/// <summary>
/// Callback signatures taking progress counts, or device and received strings with lengths.
/// </summary>
public delegate int CallBack(uint nTotal, uint nDone);
public delegate int FuncProcessData(string strDevInfo, uint nStrDevInfoLen, string strRecvInfo, uint nStrRecvInfo);
