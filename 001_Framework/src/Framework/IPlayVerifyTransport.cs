using System;

namespace Framework
{
    /// <summary>
    /// POST do verify ao servidor: done recebe o status HTTP (0 sem resposta) e o corpo.
    /// (Posts the verify JSON; status 0 means no HTTP response at all.)
    /// </summary>
    public interface IPlayVerifyTransport
    {
        void Post(string url, string json, Action<int, string> done);
    }
}
