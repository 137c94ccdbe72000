/*
 * Receives a user from the users service's JSON reply, matched by property name.
 */
namespace VelraTro.Aggregate.Example.Models
{
    public class User
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }
}
