/*
 * Declares a callback type that receives a single string reply.
 */
namespace VelveNia
{
    public delegate void DelegateMessage(string reply);
}
