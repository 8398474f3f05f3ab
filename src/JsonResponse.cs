namespace PasswordstateMobile
{
	// The JSON body that every mobile login action returns
	public class JsonResponse
	{
		public bool Success { get; set; }
		public string Message { get; set; }
		public string ReturnFlag { get; set; }
	}
}
