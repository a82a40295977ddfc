namespace evPrimacyLibrary
{
    /// <summary>
    /// 리더기가 올리는 이벤트. str은 "코드,내용" 형식이다 (예: "1,UID", "-1,에러내용").
    /// </summary>
    public delegate void EventDelegate(string str);
}
