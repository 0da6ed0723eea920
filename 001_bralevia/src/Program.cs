/*
 * Client run modes; the current mode's name is sent with each sync request.
 */
namespace bralevia
{
    public enum RunMode
    {
        User,
        ADClient
    }
}
