/*
 * Provides a manual harness that calls AvDefenderEventsPoster methods directly in-process rather
 * than over the IPC channel. Main starts the server in Agent/Managed mode, which returns without
 * exiting, waits for the event listeners to initialise, and then runs the malware-items check.
 * Each test builds an AVDefenderRequestWorkItem carrying AVDefenderConstants.COMMUNICATION_KEY,
 * sets only the fields that request uses, and passes it to one poster method.
 */
using System;
using System.IO;
using System.Threading;

using dradaria.agent.AVDefenderUtil;
using log4net;
using ServerWorkResults = dradaria.agent.AVDefenderUtil.ServerWorkResults;



namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    public class TestClass
    {

        /// <summary>
        /// Reads TestPolicy.jso from the current working directory, so a missing file throws
        /// FileNotFoundException that nothing here catches. AddPolicy gets the file's full path
        /// through PolicyFullNameFileLocation, as in the Probe start-up path.
        /// </summary>
        public void TestAddPolicy()
        {
            string content = string.Empty;

            FileInfo file = new FileInfo("TestPolicy.jso");
            StreamReader stream = new StreamReader(file.FullName);
            content = stream.ReadToEnd();
            stream.Close();

            AVDefenderRequestWorkItem workItem = new AVDefenderRequestWorkItem();
            workItem.Type = "POLICY_STATUS";
            workItem.CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY;
            workItem.PolicyRunInterval = 0;
            workItem.PolicyFullNameFileLocation = file.FullName;
            workItem.PolicyName = "EndpointSettings";            

            workItem.LogLevel = 5;
            AvDefenderEventsPoster poster = new AvDefenderEventsPoster();

            poster.AddPolicy(workItem);

        }

        /// <summary>
        /// Reads ./TestItems/Test.txt relative to the working directory and passes its full path as
        /// the file that GetQuarantineItemsFromMonitoringFile reads.
        /// </summary>
        public void TestGetQuarantineItemsViaCOMServer()
        {
            string stuff = string.Empty;

            FileInfo file = new FileInfo("./TestItems/Test.txt");
            StreamReader stream = new StreamReader(file.FullName);
            stuff = stream.ReadToEnd();
            stream.Close();

            AVDefenderRequestWorkItem workItem = new AVDefenderRequestWorkItem();
            workItem.Type = "POLICY_STATUS";
            workItem.CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY;
            workItem.PolicyRunInterval = 0;
            workItem.PolicyFullNameFileLocation = file.FullName;


            AvDefenderEventsPoster poster = new AvDefenderEventsPoster();

            poster.GetQuarantineItemsFromMonitoringFile(workItem);

        }

        /// <summary>
        /// Only the communication key is set; Type is left at its default.
        /// </summary>
        public void TestGetMalwareItemsViaCOMServer()
        {
            AVDefenderRequestWorkItem workItem = new AVDefenderRequestWorkItem();
            workItem.CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY;

            AvDefenderEventsPoster poster = new AvDefenderEventsPoster();

            poster.GetEventItems(workItem);


        }


        public void TestGetScanDetails()
        {
            AVDefenderRequestWorkItem workItem = new AVDefenderRequestWorkItem();
            workItem.CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY;
            workItem.LogLevel = 5;
            // This identifier is the text GetScanDetails looks for among the Bitdefender events.
            workItem.StringToBeMachedInBitdefenderEvent = "N1336573030_Quick_SCAN_121204111127";

            AvDefenderEventsPoster poster = new AvDefenderEventsPoster();

            poster.GetScanDetails(workItem);
        }

        /// <summary>
        /// Requests SCAN_LOG events and prints their count only when the request succeeded and
        /// returned a non-null event list.
        /// </summary>
        public static void TestScanLogItemsViaCOMServer()
        {
            AVDefenderRequestWorkItem workItem = new AVDefenderRequestWorkItem();
            workItem.CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY;
            workItem.Type = "SCAN_LOG";

            AvDefenderEventsPoster poster = new AvDefenderEventsPoster();

            ServerWorkResults.ServerWorkResult workResult = poster.GetEventItems(workItem);

            if (workResult != null && workResult.ServerWorkRequestSucceeded)
            {
                if(workResult.AvDefenderEvents == null)
                    return;


                System.Console.WriteLine("tererer"+workResult.AvDefenderEvents.Count);
            }

        }


        static void Main(string[] args)
        {
           string[] logInFiles = {"634801236728455689","634801237227004204","634801244567394050"};
            
            AVDefenderServerLogger logger = new AVDefenderServerLogger(LogManager.GetLogger(typeof(EventsServerMaint)));
            EventsServerMaint server = new EventsServerMaint();
            string[] argsStart = { "Agent", "Managed" };
            // In Agent mode StartEventServer starts the Bitdefender events thread, registers the
            // channel and returns, so this harness keeps running.
            server.StartEventServer(argsStart);

             AvDefenderEventsPoster poster = new AvDefenderEventsPoster();

            AVDefenderRequestWorkItem workEventsItem = new AVDefenderRequestWorkItem();
            workEventsItem.Type = "RAISE_EVENT_FOR_PRODUCT_STATUS";
            workEventsItem.CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY; 
            
            // Polls at most five times with a 2-second sleep after each failed check, about 10
            // seconds in total, then continues whether or not the listeners are ready.
            for(int i=0;i < 5;i++)
            {
                if (AvDefender.Instance.IsEpegEventListenersInitialized())
                    break;
                Thread.Sleep(2000);
            }

            TestClass testClass =  new TestClass();
            testClass.TestGetMalwareItemsViaCOMServer();
        }

    }

}
