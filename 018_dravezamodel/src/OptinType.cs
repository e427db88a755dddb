/*
 * A customer's opt-in answer, with the email and phone number it was given with.
 */
namespace draveza.model
{
    public class OptinType
    {
        public bool Accepted { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
    }
}
