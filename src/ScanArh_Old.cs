/*
 * Reads an electronic ID card through a document reader. Connect selects the named device. Read
 * picks the first reader that holds a card, and StartReading analyzes a scanned page into
 * VizResult before it starts an asynchronous read of every card file. Device events drive the
 * rest: AuthWaitForInput authenticates with a value taken from VizResult, and ReadFinished
 * analyzes each file, keeping the one with a face in FaceDoc. A file id of 999 triggers the merge
 * of both documents. Several library errors are caught and either stored in ErrorMessage or
 * ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Pr22;
using Pr22.ECardHandling;
using Pr22.Events;
using Pr22.Exceptions;
using Pr22.Imaging;
using Pr22.Processing;
using Pr22.Task;


namespace evleVex
{
    internal class ScanArh_Old
    {
        private string _CertPath;
        private string _DeviceName;
        private string _ErrorMessage = "";
        /// <summary>
        /// Created only by the two-argument constructor; the parameterless constructor, or a
        /// failing DocumentReaderDevice constructor, leaves it null.
        /// </summary>
        private readonly DocumentReaderDevice pr;
        /// <summary>
        /// Handle of the card read running in the background; Read waits on it before it starts
        /// another read.
        /// </summary>
        private TaskControl ReadCtrl;

        private ECard Card;
        /// <summary>
        /// Page analysis from StartReading; it supplies the MRZ or CAN for authentication and is
        /// merged with FaceDoc after reading.
        /// </summary>
        private Document VizResult;
        /// <summary>
        /// Analysis of a card file that holds a face; StartReading resets it to null.
        /// </summary>
        private Document FaceDoc;
        private bool _DeviceIsConnected;

        public ScanArh_Old()
        {
        }

        public ScanArh_Old(string certPah, string deviceName)
        {
            _CertPath = certPah;
            _DeviceName = deviceName;
            try
            {
                pr = new DocumentReaderDevice();
                // Handlers are attached before any device is chosen, so authentication and file
                // events from later reads reach this object.
                pr.AuthBegin += new EventHandler<AuthEventArgs>(AuthBegin);
                pr.AuthFinished += new EventHandler<AuthEventArgs>(AuthFinished);
                pr.AuthWaitForInput += new EventHandler<AuthEventArgs>(AuthWaitForInput);
                pr.ReadBegin += new EventHandler<FileEventArgs>(ReadBegin);
                pr.ReadFinished += new EventHandler<FileEventArgs>(ReadFinished);
            }
            catch (Exception e)
            {
                _ErrorMessage = e.Message;
                return;
            }
        }

        //===============================================================================
        // List the files from and dirname directory in order to load the certificates
        private ArrayList FileList(String dirname, String mask)
        {
            // Subdirectories are searched recursively before this directory's own files, so deeper
            // matches come first. An exception ends the search at that level and returns what was
            // collected so far.
            ArrayList fileList = new ArrayList();
            try
            {
                DirectoryInfo di = new DirectoryInfo(dirname);
                foreach (DirectoryInfo child in di.GetDirectories())
                {
                    fileList.AddRange(FileList(di.FullName + "/" + child.Name ,mask));
                }
                foreach (FileInfo fi in di.GetFiles(mask))
                {
                    fileList.Add(fi.FullName);
                }
            }
            catch (Exception)
            {
            }
            return fileList;
        }
		
        //===============================================================================
        // Starting the certificates loading.
        private void LoadCertificates(string dir)
        {
        	// Each extension is a separate pass over the whole tree.
        	string[] exts = {"*.cer", "*.crt", "*.cvcert", "*.ldif", "*.ml"};
        	foreach (String ext in exts)
            {
                ArrayList fileList = FileList(dir, ext);
                foreach (String file in fileList)
                {
                    try
                    {
                        BinData data = new BinData().Load(file);
                        String key = null;
                        if (ext == "*.cvcert")
                        {
                            // For a CV certificate the key is looked up beside it: certs/a.cvcert
                            // keeps everything up to the last dot and becomes certs/a.pkcs8.
                            // Without that file, the certificate is loaded alone.
                            key = file.Substring(0, file.LastIndexOf('.') + 1) + "pkcs8";
                            if (!System.IO.File.Exists(key))
                                key = null;
                        }
                        if (key == null)
                            pr.GlobalCertificateManager.Load(data);
                        else
                            pr.GlobalCertificateManager.Load(data, new BinData().Load(key));
                    }
                    catch (General)
                    {
                    }
                }
            }
        }
		
        //===============================================================================
        // Connecting to reader
        public void Connect()
        {
            // An empty name returns without trying a device and without setting ErrorMessage.
            if (_DeviceName == "")
            {
                return;
            }
            try
            {
                pr.UseDevice(_DeviceName);
                
				// Set only after UseDevice succeeds; a failure leaves it false and puts the
				// message in ErrorMessage.
				_DeviceIsConnected = true;
                var Readers = pr.Readers;
            }
            catch (General generalException)
            {
                _ErrorMessage = generalException.Message;
            }
        }	

        //===============================================================================
        // Starting the read action
        public void Read()
        {
        	// Finishes the previous session first: it waits for the read task, then disconnects
        	// the card while ignoring library errors, so only one card is held at a time.
        	if (ReadCtrl != null || Card != null)
        	{
        		ReadCtrl?.Wait();
        		ReadCtrl = null;
        		if (Card != null)
        		{
        			try
        			{
        				Card.Disconnect();
        			}
        			catch (General)
        			{
        			}
        			Card = null;
        		}
        	}
        	ECardReader Reader = null;
            // Connects card 0 of the first reader that reports at least one card; when no reader
            // has a card, Card stays null and no read starts.
            foreach (ECardReader reader in pr.Readers)
            {
                if (reader.GetCards().Count > 0)
                {
                    Card = reader.ConnectCard(0);
                    Reader = reader;
                    break;
                }
            }
            if (Reader != null && Card != null)
            {
                StartReading(Reader);
            }
        }
		
        //===============================================================================
        // Init the read process
        private void StartReading(ECardReader Reader)
        {
        	// The page is analyzed before the card read starts, because AuthWaitForInput draws the
        	// MRZ or CAN from VizResult during reading.
        	DocScannerTask ImageTask = new DocScannerTask();
            ImageTask.Add(Light.Infra).Add(Light.White);
            Page FullImage = pr.Scanner.Scan(ImageTask, PagePosition.First);
            
            EngineTask VizTask = new EngineTask();
            VizTask.Add(FieldSource.Mrz, FieldId.All);
            VizTask.Add(FieldSource.Viz, FieldId.CAN);
            FieldReference fr1 =  new FieldReference(FieldSource.Viz, FieldId.Face);
            VizTask.Add(fr1);
            FieldReference fr2 =  new FieldReference(FieldSource.Viz, FieldId.Signature);
            VizTask.Add(fr2);
            VizResult = pr.Engine.Analyze(FullImage, VizTask);
            
            // Cleared so that a face from a previous card cannot be merged with this card's page
            // data.
            FaceDoc = null;
            ECardTask EcardTask = new ECardTask();
            EcardTask.Add(FileId.All);
            try
            {
            	// If StartRead throws, its message goes to ErrorMessage and ReadCtrl stays null.
            	ReadCtrl = Reader.StartRead(Card, EcardTask);
            }
            catch (General generalException)
            {
            	_ErrorMessage = generalException.Message;
            }
         }				
				
        //===============================================================================
        // This method is automatically called before the authentication process starts
        private void AuthBegin(object sender, AuthEventArgs e)
        {
        }

        //===============================================================================
        // This method is automatically called after the authentication is completed.
        private void AuthFinished(object sender, AuthEventArgs e)
        {
        	e.Result.ToString();
        	if (!Enum.IsDefined(typeof(ErrorCodes), e.Result))
        		((int)e.Result).ToString("X4");
        }

        //===============================================================================
        // This method is automatically called during the authentication process.
        // For PACE, BAC and BAP the MRZ is passed to the card, or the CAN when no MRZ was read.
        private void AuthWaitForInput(object sender, AuthEventArgs e)
        {
        	// Type 1 goes with an MRZ value and 2 with a CAN. For any other authentication
        	// process, BData stays null and type 0 is passed. If neither MRZ nor CAN was read,
        	// Authenticate still runs, with null data and type 2.
        	BinData BData = null;
        	int type = 0;
        	switch (e.Authentication)
        	{
        		case AuthProcess.PACE:
        		case AuthProcess.BAC:
        		case AuthProcess.BAP:
        			FieldReference fr = new FieldReference(FieldSource.Mrz, FieldId.All);
        			var fList = VizResult.GetFields(fr);
        			type = 1;
		        	if (fList.Count == 0)
		        	{
		        		fr = new FieldReference(FieldSource.Viz, FieldId.CAN);
		        		fList = VizResult.GetFields(fr);
		        		type = 2;
		        	}
		        	if (fList.Count > 0)
		        	{
			        	BData = new BinData();
		        		// GetField(fr) uses whichever reference matched and passes its best string
		        		// value to the card.
		        		BData.SetString(VizResult.GetField(fr).GetBestStringValue());
 		           	}
 		            break;
        	}
          	try
          	{
	            // An exception from Authenticate is swallowed, so the event handler returns
	            // normally.
	            Card.Authenticate(e.Authentication, BData, type);
          	}
          	catch (General)
          	{
          	}
        }

        //===============================================================================
        // This method is automatically called before the read file process for every file starts
        private void ReadBegin(object sender, FileEventArgs e)
        {
        }

        //===============================================================================
        // This method is automatically called after every file read is completed.
        // Every file read properly is processed; when all files are read, the results are compared.
        private void ReadFinished(object sender, FileEventArgs e)
        {
        	e.Result.ToString();
        	if (!Enum.IsDefined(typeof(ErrorCodes), e.Result))
        		((int)e.Result).ToString("X4");
        	// File id 999 goes to the final step. Any other file is processed only when its result
        	// is ENOERR, so files that failed to read are skipped.
        	if (e.FileId.Id == 999)
        	{
        		ProcessAfterAllRead();
        	}
        	else if (e.Result == ErrorCodes.ENOERR) 
        	{
        		ProcessAfterFileRead(e.FileId);
        	}
        }

        //===============================================================================
        // This is called after all files are read.
        private void ProcessAfterAllRead()
        {
        	// Get the MRZ fields
        	try
        	{
        		String Mrz = VizResult.GetField(FieldSource.Mrz, FieldId.All).GetRawStringValue();
        	}
        	catch (General)
        	{
        	}
        	
        	// The + operator merges the page analysis and the card analysis into one document, so
        	// their fields can be compared.
        	Document BigDoc = VizResult + FaceDoc;// Combine the Viz document and the eCard document

        	
        	try
        	{
        		 var compareList = BigDoc.GetFieldCompareList();
        		 foreach (FieldCompare fc in compareList)
        		 {
        		 	// For each comparison, fr names field1, or field2 when field1 is the face.
        		 	var fr = fc.field1;
        		 	if(fr.Id == FieldId.Face)
        		 	{
        		 		fr =  fc.field2;
        		 	}
        		 }
        	}
        	catch (General)
        	{
        	}
        }
		
        //===============================================================================
        // This is called after every file is read.
        // Create a document from the file content and read different fields out from it.
        private void ProcessAfterFileRead(Pr22.ECardHandling.File File)
        {
        	try
        	{
        		// Each file is analyzed on its own; a library error at any step skips that file.
        		BinData Data = Card.GetFile(File);	// Get the file content
        		Document doc = pr.Engine.Analyze(Data);
        		FieldReference fr1 =  new FieldReference(FieldSource.ECard, FieldId.Face);
        		FieldReference fr2 =  new FieldReference(FieldSource.ECard, FieldId.CompositeMrz);
        		if (doc.GetFields().Contains(fr1))
        		{
        			// Each file whose analysis contains an eCard face replaces FaceDoc, so the
        			// last one read is kept.
        			FaceDoc = doc;
        		}
        		if (doc.GetFields().Contains(fr2))
        		{
        			String Mrz = doc.GetField(fr2).GetRawStringValue();
					// A 90-character MRZ becomes three 30-character lines; inserting at 60 first
					// keeps index 30 valid. Any other length over 50 is halved, so 72 characters
					// become two lines of 36; 50 or fewer stay on one line.
					if (Mrz.Length == 90)
					{	// Format
		        		Mrz = Mrz.Insert(60, "\r\n");
		        		Mrz = Mrz.Insert(30, "\r\n");
		        	}
					else if (Mrz.Length > 50)
					{
						Mrz = Mrz.Insert(Mrz.Length / 2, "\r\n");
					}
        		}
        	}
        	catch (General)
        	{
        	}
        }		
		
		/// <summary>
		/// Holds the last error stored by the constructor, Connect or StartReading, and nothing
		/// here clears it.
		/// </summary>
		public string ErrorMessage
		{
			get { return _ErrorMessage; }
		}
		
    }
}
