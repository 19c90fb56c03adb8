/*
 * Drives a Pr22 document reader to scan one page under white light and extract the MRZ first and
 * last names. Connect selects a device by name and starts a detection freerun task. StartScan then
 * starts a scanning task, and when the device raises ScanFinished the handler analyzes page 0 and
 * waits out the task through CloseScan. The constructor, Connect, CloseScan and Analyze catch
 * errors and keep the message in ErrorMessage instead of throwing. Callers read that message
 * together with IsDeviceConected, IsDeviceScanning and ScanState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pr22;
using Pr22.Events;
using Pr22.Imaging;
using Pr22.Processing;
using Pr22.Task;

namespace evleVex
{
    class ScanArh_V1
    {
        /// <summary>
        /// SetData fills only FirstName and LastName. Until an analysis succeeds, both stay null.
        /// </summary>
        struct ScanData
        {
            public string FirstName;
            public string LastName;
            public string Birthdat;
            public string Nationality;
            public string Sex;
        }

        /// <summary>
        /// Holds the most recent error message. It is overwritten on each new error and never
        /// cleared by a successful call.
        /// </summary>
        private string errorMessage = "";

        /// <summary>
        /// Assigned only in the constructor. If creating it throws, it stays null and the exception
        /// message is kept in errorMessage.
        /// </summary>
        private readonly DocumentReaderDevice documentReaderDevice;
        private List<Light> scanLights;

        /// <summary>
        /// Non-null only while a scan started by StartScan has not been closed. CloseScan sets it
        /// back to null.
        /// </summary>
        private TaskControl taskControl;
        private Document document;
        private bool deviceIsConnected;
        private bool deviceIsScanning;

        private ScanData scanData;
        
        /// <summary>
        /// The ScanFinished handler is attached once here, so every scan on this device ends in
        /// Analyze followed by CloseScan.
        /// </summary>
        public ScanArh_V1()
        {
            try
            {
                documentReaderDevice = new DocumentReaderDevice();
                scanLights = new List<Light>();
                documentReaderDevice.ScanFinished += new EventHandler<PageEventArgs>(ScanFinished);
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
            }
            scanData = new ScanData();
        }

        public void Connect(string pstrDeviceName)
        {
            try
            {
                // Clears lights left over from an earlier StartScan; StartScan refills the list.
                scanLights.Clear();
                documentReaderDevice.UseDevice(pstrDeviceName);
                // Set before StartTask, so if StartTask throws, the catch puts it back to false
                // even though UseDevice succeeded.
                deviceIsConnected = true;
                // The detection task's control object is not kept, so Stop and CloseScan do not
                // affect it.
                documentReaderDevice.Scanner.StartTask(FreerunTask.Detection());
            }
            catch(Pr22.Exceptions.General ex)
            {
                errorMessage = ex.Message;
                deviceIsConnected = false;
            }
        }

        /// <summary>
        /// Closes the device only if Connect succeeded. Calling it twice does nothing the second
        /// time.
        /// </summary>
        public void Disconnect()
        {
            if (deviceIsConnected)
            {
                documentReaderDevice.Close();
                deviceIsConnected = false;
            }
        }

        /// <summary>
        /// Stops a running scan without waiting and leaves taskControl set, so ScanState still
        /// reports that task until CloseScan runs.
        /// </summary>
        public void Stop()
        {
            taskControl?.Stop();
        }

        /// <summary>
        /// CloseScan runs even when Analyze failed, so the task is always waited on and cleared
        /// after a finished page.
        /// </summary>
        private void ScanFinished(object sender, PageEventArgs e)
        {
            Analyze();
            CloseScan();
        }

        /// <summary>
        /// Blocks until the scan task ends. A Pr22 error while waiting is recorded, and taskControl
        /// is cleared either way.
        /// </summary>
        public void CloseScan()
        {
            try
            {
                taskControl?.Wait();
            }
            catch (Pr22.Exceptions.General ex)
            {
                errorMessage = ex.Message;
            }
            taskControl = null;

        }

        public void StartScan()
        {
            // Any scan still pending is stopped and dropped before a new one starts, so only one
            // scanning task is tracked.
            if (taskControl != null)
            {
                taskControl.Stop();
                taskControl = null;
            }
            
            DocScannerTask task = new DocScannerTask();
            var lights = documentReaderDevice.Scanner.Info.GetLights();

            scanLights.Clear();
            foreach (var light in lights)
            {
                // Lights are picked by their string name. Only "White" lights are used.
                if (light.ToString() == "White")
                {
                    scanLights.Add(light);
                    task.Add(light);
                }
            }

            // With no white light available, no task starts and IsDeviceScanning keeps its
            // previous value.
            if (scanLights.Count() == 0)
            {
                errorMessage = "Lights is not selected!";
                return;
            }
            
            // Scans the first page position. The device raises ScanFinished when the page is done.
            taskControl = documentReaderDevice.Scanner.StartScanning(task, PagePosition.First);
            deviceIsScanning = true;
        }

        private void Analyze()
        {
            // The engine task requests every field from both the MRZ and the visual zone, although
            // SetData reads only two MRZ name fields.
            EngineTask task = new EngineTask();

            task.Add(FieldSource.Mrz, FieldId.All);
            task.Add(FieldSource.Viz, FieldId.All);

            Page page;
            try
            {
                // Always reads page 0, the page scanned at PagePosition.First.
                page = documentReaderDevice.Scanner.GetPage(0);
            }
            catch (Pr22.Exceptions.General ex)
            {
                errorMessage = ex.Message;
                return;
            }

            try
            {
                document = documentReaderDevice.Engine.Analyze(page, task);
            }
            catch (Pr22.Exceptions.General ex)
            {
                errorMessage = ex.Message;
                return;
            }

            // IsDeviceScanning returns to false only after a successful analysis. On a Pr22 error
            // above it stays true.
            SetData();
            deviceIsScanning = false;
        }

        /// <summary>
        /// Looks up the field in every source and returns the first non-empty best value, in the
        /// order GetFields returns them. It returns "" when no reference has a value.
        /// </summary>
        private string GetFieldValue(FieldId Id)
        {
            FieldReference reference = new FieldReference(FieldSource.All, Id);
            var fields = document.GetFields(reference);
            foreach (var fRef in fields)
            {
                string sValue = document.GetField(fRef).GetBestStringValue();
                if (sValue != "")
                    return sValue;
            }
            return "";
        }

        private void SetData()
        {            
            scanData.LastName = GetFieldValue(FieldId.MRZName);
            scanData.FirstName = GetFieldValue(FieldId.MRZFirstname);
        }

        public bool IsDeviceConected
        {
            get { return deviceIsConnected; }
        }

        public bool IsDeviceScanning
        {
            get { return deviceIsScanning; }
        }

        /// <summary>
        /// Returns -1 when no scan task is tracked. Copying the field first means a CloseScan that
        /// nulls it between the check and GetState cannot cause a null reference.
        /// </summary>
        public int ScanState
        {
            get {
                TaskControl task = taskControl;
                if (task == null)
                    return -1;
                return task.GetState();
            }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
        }

        public string FirstName
        {
            get { return scanData.FirstName; }
        }

        public string LastName
        {
            get { return scanData.LastName; }
        }

        /// <summary>
        /// Returns the device names that Connect accepts.
        /// </summary>
        public static List<string> GetDeviceList()
        {
            return DocumentReaderDevice.GetDeviceList();
        }
    }  
}
