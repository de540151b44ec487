namespace CommandDeliver
{
    /// <summary>
    /// 接收到訊息處理事件引數
    /// </summary>
    /// <param name="sender">代理的事件程序</param>
    /// <param name="strMessage">通知訊息</param>
    public delegate void ReceiveMessageHandler(object sender, string strMessage);
}
