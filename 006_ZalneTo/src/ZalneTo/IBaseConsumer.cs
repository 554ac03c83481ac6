namespace ZalneTo
{
    using System;

    internal interface IBaseConsumer : IDisposable
    {
		/// <summary>
		/// Retry and Shutdown let the producer wait or stop instead of dropping a frame.
		/// </summary>
		PushResult Push(Frame frame);  // returns FALSE on error
		void Flush();  // to flush or push through
	}
}
