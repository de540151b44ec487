namespace CommandDeliver
{
    /// <summary>
    /// 連線狀態處理事件引數
    /// </summary>
    /// <param name="sender">代理的事件程序</param>
    /// <param name="bConnected">連線狀態</param>
    public delegate void ConnectStateHandler(object sender, bool bConnected);
}
