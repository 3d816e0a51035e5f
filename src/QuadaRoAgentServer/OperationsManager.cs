/*
 * Owns a Scheduler; constructing one hooks that scheduler to session changes.
 */
using QuadaRoAgentServer.utils;

namespace QuadaRoAgentServer
{
    public class OperationsManager
    {
        public Scheduler scheduler = new Scheduler();
    }
}
