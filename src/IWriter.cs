namespace evPrimacyLibrary
{
    /// <summary>
    /// 프린터(또는 파일)로 바이트 시퀀스를 보내는 출력 대상. EvolisWriter와 FileWriter가 구현한다.
    /// </summary>
    internal interface IWriter
    {
        bool Open();
        void Write(byte[] buffer, int size);
        void Close();
        bool IsLaminatorReady();
    }
}
