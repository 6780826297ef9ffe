namespace TELROTIA.Validation.Servicies
{
    /// <summary>
    /// 로그 출력용 인터페이스
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// 디버깅용 로그 출력
        /// </summary>
        void LogWriteLine(string message);
    }

}
