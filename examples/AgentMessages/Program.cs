// Example: plays the service's part for the agent-message code. It sends the handshake, then reads
// the agent's messages from standard input, one JSON object a line, and prints the bridge's answer
// to each (nothing when there is none).
using CleanStartController.LorvoDor;
using Ixvevo.Bridge.Common.Job;
using Ixvevo.JumpStart.Bridge;
using Ixvevo.JumpStart.CommonPortable.AppProvider;
using Newtonsoft.Json.Linq;
using System;

namespace AgentMessages
{
    class AgentMessageJob : IJob
    {
        public void Run()
        {
            string handshake = AppProviderHelper.BuildMessage(AppProviderConsts.ISMessage.SlimHandshakeComplete);
            ISHandshakeCache.CacheHandShakeId(JObject.Parse(handshake)["id"].ToString());
            Console.WriteLine(handshake);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string answer = AppProviderHelper.GetBridgeMessageToAgent(line, null);
                if (answer != null)
                {
                    Console.WriteLine(answer);
                }
            }
        }
    }

    class Program
    {
        static void Main()
        {
            IJob job = new AgentMessageJob();
            job.Run();
        }
    }
}
