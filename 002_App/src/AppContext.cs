/*
 * Stores one process-wide Autofac container, replaced by SetContainer and read through Container.
 */
using Autofac;

namespace App
{
    public static class AppContext
    {
        public static IContainer Container { get; private set; }

        public static void SetContainer(IContainer container)
        {
            Container = container;
        }
    }
}
