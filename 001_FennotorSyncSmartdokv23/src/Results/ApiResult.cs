namespace Fennotor.Sync.Smartdok.Results
{
    /// <summary>What a call to Smartdok's API gave: its data, or its error and body.</summary>
    public class ApiResult<T>
    {
        public bool IsOk { get; set; }
        public T Data { get; set; }
        public string ErrorMessage { get; set; }
        public string Content { get; set; }
    }
}
