// Stand-in for the host application's command that shows the SPSS connector's guide; the guide
// itself belongs to the host application, so this only says that it was asked for.
using System;

namespace Aurora.App.CommandHandlers
{
    public sealed class SPSSConnectorGuideCommandHandler
    {
        public void Execute()
        {
            Console.WriteLine("SPSS connector guide requested.");
        }
    }
}
