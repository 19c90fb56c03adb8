/*
 * Drives a document reader to scan one identity page and keeps the extracted data in a private
 * struct, exposed through read-only properties. Analyze calls Open to create a device for
 * DeviceName, subscribes logging handlers, then scans the first page in white and infrared light
 * and reads its MRZ fields. It rescans the same page to read VIZ fields, and both results pass
 * through SetData. Each Analyze clears ErrMessage and the scan data first, so the properties
 * describe only the latest call. Each path through Analyze ends by closing the device.
 */
using System;
using System.Collections.Generic;
using Pr22;
using Pr22.Exceptions;
using Pr22.ECardHandling;
using System.Windows.Forms;
using Pr22.Events;
using Pr22.Task;
using Pr22.Processing;

namespace evleVex
{
	internal class ScanArh
	{
		/// <summary>
		/// Value type, so assigning new ScanData() resets every member to null at once; Analyze
		/// relies on this to drop the previous document's data.
		/// </summary>
		private struct ScanData
		{
			public string Type;
			public string FirstName;
			public string LastName;
			public string BirthDate;
			public string Nationality;
			public string Country;
			public string Sex;
			public string PersonalNumber;
			public string DocumentNumber;
			public string ExpiryDate;
			/// <summary>
			/// JPEG bytes of the VIZ face image, set only when SetData meets a VizFace field.
			/// </summary>
			public BinData Photo;
		}
		
		/// <summary>
		/// Replaced on every Open call, so each Analyze works with a fresh device object and its
		/// own event subscriptions.
		/// </summary>
		private DocumentReaderDevice documentReaderDevice;
		private ScanData scanData;
		/// <summary>
		/// Analyze resets this to empty at its start, so an empty value afterwards means neither
		/// Open nor the scan reported an exception.
		/// </summary>
		private string errMessage;
		/// <summary>
		/// Must be set before Analyze, because Open passes it to UseDevice to choose the reader.
		/// </summary>
		private string deviceName;
		
		public ScanArh ()
		{
			scanData = new ScanData();
			errMessage = "";
		}
		
		public string DeviceName
		{
			get { return deviceName; }
			set { deviceName = value; }
		}
			
		public string ErrMessage
		{
			get { return errMessage; }
		}
		
		public string Type
		{
			get { return scanData.Type; }
		}
		
		public string FirstName
		{
			get { return scanData.FirstName; }
		}
		
		public string LastName
		{
			get { return scanData.LastName; }
		}
		
		public string BirthDate
		{
			get { return scanData.BirthDate; }
		}
		
		public string Nationality
		{
			get { return scanData.Nationality; }
		}
		
		public string Country
		{
			get { return scanData.Country; }
		}
		
		public string Sex
		{
			get { return scanData.Sex; }
		}
		
		public string PersonalNumber
		{
			get { return scanData.PersonalNumber; }
		}
		
		public string DocumentNumber
		{
			get { return scanData.DocumentNumber; }
		}
		
		public string ExpiryDate
		{
			get { return scanData.ExpiryDate; }
		}
		
		/// <summary>
		/// Encodes the Photo bytes gathered by the last Analyze as Base64 text.
		/// </summary>
		public string PhotoToBase64String
		{
			get { return Convert.ToBase64String(scanData.Photo.ToByteArray()); }
		}
		
		public static List<string> GetDeviceList ()
		{
			return DocumentReaderDevice.GetDeviceList();
		}
		
		/// <summary>
		/// Returns 0 when the named device opens, or 1 when UseDevice throws, with the message
		/// copied into ErrMessage. Handlers are attached before UseDevice so that connection and
		/// update events raised while opening are logged.
		/// </summary>
		public int Open ()
		{
			Setting.Log("Opening a device");
			documentReaderDevice = new DocumentReaderDevice();
			documentReaderDevice.Connection += new EventHandler<ConnectionEventArgs>(onDeviceConnected);
			documentReaderDevice.DeviceUpdate += new EventHandler<UpdateEventArgs>(onDeviceUpdate);

			try{
				documentReaderDevice.UseDevice(deviceName);
			}
			catch (Exception e){
				Setting.Log("Err:" + e.Message);
				errMessage = e.Message;
				return 1;
			}
			Setting.Log("The device " + documentReaderDevice.DeviceName + " is opened.");
			return 0;
		}
		
		/// <summary>
		/// Runs synchronously and returns nothing; results come back only through the properties
		/// and ErrMessage.
		/// </summary>
		public void Analyze()
		{
			errMessage = "";	
			scanData = new ScanData();
			if (Open() != 0)
			{
				documentReaderDevice.Close();
				return;
			}
			Setting.Log("Subscribing to scan events");
			documentReaderDevice.ScanStarted += new EventHandler<PageEventArgs>(ScanStarted);
			documentReaderDevice.ImageScanned += new EventHandler<ImageEventArgs>(ImageScanned);
			documentReaderDevice.ScanFinished += new EventHandler<PageEventArgs>(ScanFinished);
			documentReaderDevice.DocFrameFound += new EventHandler<PageEventArgs>(DocFrameFound);
			
			DocScanner scanner = documentReaderDevice.Scanner;
			Engine engine = documentReaderDevice.Engine;

			try{
				Setting.Log("Scanning some images to read from.");
				
				// Scan the first page in white and infrared light
				DocScannerTask scannerInitialTask = new DocScannerTask();
				scannerInitialTask.Add(Pr22.Imaging.Light.White).Add(Pr22.Imaging.Light.Infra);
				Page top = scanner.Scan(scannerInitialTask, Pr22.Imaging.PagePosition.First);
			
				// Read all MRZ fields
				EngineTask engineInitialTask = new EngineTask();
				engineInitialTask.Add(FieldSource.Mrz, FieldId.All);
				Document resultTop = engine.Analyze(top, engineInitialTask);
				
				// Get MRZ fields
				SetData(resultTop);
				
				// Scan the current page again with all lights
				scannerInitialTask.Add(Pr22.Imaging.Light.All);
				// The same task object, now also holding Light.All, is reused, and
				// PagePosition.Current targets the page already scanned rather than a new one.
				Page bottom = scanner.Scan(scannerInitialTask, Pr22.Imaging.PagePosition.Current);

				// Read all VIZ fields
				EngineTask engineActivateTask = new EngineTask();
				// The VIZ pass supplies the face image; SetData leaves members it does not match
				// as the MRZ pass set them.
				engineActivateTask.Add(FieldSource.Viz, FieldId.All);
				Document resultBottom = engine.Analyze(bottom, engineActivateTask);

				// Get VIZ fields
				SetData(resultBottom);
				
				documentReaderDevice.Close();

			}
			catch (Exception e){
				Setting.Log("Analyze Err: " + e.Message);
				errMessage = e.Message;
				documentReaderDevice.Close();
			}
		}
		
		
		/// <summary>
		/// Copies each field named in the switch into scanData. A value the library reports as
		/// EntryNotFound stays an empty string rather than null. Dates take the standardized value
		/// and the other fields take the formatted one. A General exception on one field skips only
		/// that field.
		/// </summary>
		private void SetData(Document doc)
		{
			foreach (FieldReference fr in doc.GetFields())
			{
				try 
				{
				  // Get the field from the results document.
				 Field field = doc.GetField(fr);
				 string strValue = "";
				 string strValueSt = "";
				 try{ field.GetRawStringValue(); } catch (EntryNotFound){} catch (InvalidParameter){}
				 try{ strValue = field.GetFormattedStringValue();} catch (EntryNotFound){}
				 try{ strValueSt = field.GetStandardizedStringValue();} catch (EntryNotFound){}
				 try{ field.GetStatus(); } catch (EntryNotFound){}
				
				 // Matches on the text form of the field reference; names not listed leave
				 // scanData unchanged.
				 switch (fr.ToString())
				 {
				 	case "MrzType": scanData.Type = strValue; break;
				 	case "MrzIssueCountry": scanData.Country = strValue; break;
				 	case "MrzDocumentNumber": scanData.DocumentNumber = strValue; break;
				 	case "MrzNationality": scanData.Nationality = strValue; break;
				 	case "MrzBirthDate": scanData.BirthDate = strValueSt; break;
				 	case "MrzSex":scanData.Sex = strValue; break;
				 	case "MrzExpiryDate":scanData.ExpiryDate = strValueSt; break;
				 	case "MrzSurname": scanData.LastName = strValue; break;
				 	case "MrzGivenname": scanData.FirstName = strValue; break;
				 	case "MrzPersonalNumber": scanData.PersonalNumber = strValue; break;	
				 	// A face image that cannot be fetched or saved leaves Photo as it was, and the
				 	// other fields are still read.
				 	case "VizFace": { try{ scanData.Photo = field.GetImage().Save(Pr22.Imaging.RawImage.FileFormat.Jpeg);} catch (General){}  break;}
				 }
				}
				catch (General)
				{
				}
			}
		}
		
		private void onDeviceConnected(object sender, ConnectionEventArgs e)
		{
			Setting.Log("Connection event. Device number: " + e.DeviceNumber);
		}

		/// <summary>
		/// Part numbers other than 1, 2, 4 and 5 log only the generic line.
		/// </summary>
		private void onDeviceUpdate(object sender, UpdateEventArgs e)
		{
			Setting.Log("Update event.");
			switch (e.part)
			{
				case 1:
					Setting.Log("  Reading calibration file from device.");
					break;
				case 2:
					Setting.Log("  docScanner firmware update.");
					break;
				case 4:
					Setting.Log("  RFID reader firmware update.");
					break;
				case 5:
					Setting.Log("  License update.");
					break;
			}
		}

		private void ScanStarted(object sender, PageEventArgs e)
		{
			Setting.Log("Scan started. Page: " + e.Page);
		}

		/// <summary>
		/// Takes the image just captured from the sender's scanner and saves it as a BMP file named
		/// page_&lt;page&gt;_light_&lt;light&gt;.bmp, relative to the working directory.
		/// </summary>
		private void ImageScanned(object sender, ImageEventArgs e)
		{
			Setting.Log("Image scanned. Page: " + e.Page + " Light: " + e.Light);
			((DocumentReaderDevice)sender).Scanner.GetPage(e.Page).Select(e.Light).GetImage().
				Save(Pr22.Imaging.RawImage.FileFormat.Bmp).Save("page_" + e.Page + "_light_" + e.Light + ".bmp");
		}

		private void ScanFinished(object sender, PageEventArgs e)
		{
			Setting.Log("Page scanned. Page: "+ e.Page + " Status: " + e.Status);
		}		
		
		private void DocFrameFound(object sender, PageEventArgs e)
		{
			Setting.Log("Document frame found. Page: "+ e.Page);
		}
	}
}
