namespace GptMate.Models
{
    /// <summary>
    /// The account as the backend sends and receives it, and the request body of most calls.
    /// Id "000" in an answer means the request was refused.
    /// </summary>
    public class UserModel
    {
        public string Id { get; set; }
        public string Userid { get; set; }
        public string LoginName { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Code { get; set; }
        public string Status { get; set; }
        public string AgentID { get; set; }
        public string AgentURL { get; set; }
        public bool IsLogin { get; set; }
        public int TotalAIToken { get; set; }
        public string RenewalCode { get; set; }
        public string Question { get; set; }
    }
}
