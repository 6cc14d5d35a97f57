using System;
using System.Net;
using System.IO;

namespace http_get
{
    class Program
    {
        // errorlevels
        // 0 Syntax error or Error
        // 1 Update failed
        // 2 File updated
        static int Main(string[] args)
        {
            Console.Title = "HTTP-Get V1.0.0.4";
            // GetUpperBound(0) is Length - 1, so -1 means no arguments were given.
            if (args.GetUpperBound(0) ==-1 )
            {
                Console.WriteLine("format:http-get url [path]");
                return 0; //ERROR
            }
            String sDestinationPath;
            // An upper bound of 0 means only the URL was given; any arguments after the second are
            // ignored.
            if (args.GetUpperBound(0) == 0)
            { //no path specified so default to current
                sDestinationPath = Directory.GetCurrentDirectory();
            }
            else
            {
                sDestinationPath = args[1];
            }
            // The folder and the file name are joined by plain concatenation, so "C:\tmp" must
            // become "C:\tmp\".
            if (!sDestinationPath.EndsWith("\\"))
            {
                sDestinationPath += "\\";
            }

            String filename; //extract file name from end of url
            String sSourceURL = args[0];
            // The file name ends where a query string begins.
            String sUrlPath = sSourceURL.Split('?')[0];
            // For "host/dl/tool.zip?v=3" the path is "host/dl/tool.zip" and the name becomes
            // "tool.zip". With no '/', the index is -1 and Substring(0) keeps the whole string.
            int i = sUrlPath.LastIndexOf('/');
            filename = sUrlPath.Substring(i + 1);
            // Only URLs with no http:// or https:// scheme get one added.
            if (!sSourceURL.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) && !sSourceURL.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase))
            {
                sSourceURL = "http://" + sSourceURL; //add http to omitted prtocol in url
            }
            try
            {
                // DownloadFile's 0, 1 or 2 becomes the exit code.
                return DownloadFile(sSourceURL, sDestinationPath + filename, filename);
            }
            catch (WebException ex)
            {
                Console.WriteLine(ex.Message);
                return 0;
            }
        }

        //--------------------------------------------
        //http file transfer
        //--------------------------------------------

        static int DownloadFile(String sUrlToReadFileFrom, String sFilePathToWriteFileTo, string filename)
        {
            
            Uri url;
            try
            {
                // A malformed URL string is reported and ends the run with exit code 0.
                url = new Uri(sUrlToReadFileFrom);
            }
            catch (Exception e)
            {
                Console.Write("Error parsing file: " + e.Message);
                return 0;
            }
            if (filename.Length == 0)
            { //url ends with '/' so names no file
                Console.WriteLine("no file name in url");
                return 0;
            }
  
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            // This request is used only for the headers, size and time. The file body is fetched
            // by a second request further down.
            HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            webResponse.Close();

            long serverFileSize = webResponse.ContentLength;
            // ContentLength is -1 when the server sends no length, so a missing length also ends
            // here with exit code 1.
            if (serverFileSize <=0)
            {
                Console.WriteLine("zero file size on server");
                return 1;
            }

            DateTime serverFileTime = webResponse.LastModified;
            Console.WriteLine("Source: " + sUrlToReadFileFrom + " " + serverFileSize.ToString() + " bytes " + serverFileTime.ToShortDateString() + " " + serverFileTime.ToShortTimeString());

            if (File.Exists(sFilePathToWriteFileTo))
            {
                FileInfo myFile = new FileInfo(sFilePathToWriteFileTo);
                var fileSize = myFile.Length;
                var fileTime = myFile.CreationTime;
                Console.WriteLine("Destination: " + sFilePathToWriteFileTo + " " + fileSize.ToString() + " bytes " + fileTime.ToShortDateString() + " " + fileTime.ToShortTimeString());
                // CompareTo gives zero or less when the server time is not later than the local
                // creation time. Only a strictly newer server copy is downloaded.
                int sourceNewer = serverFileTime.CompareTo(fileTime);
                if (sourceNewer<=0) // local file is same or newer
                {
                    Console.WriteLine("Local Version already up to date");
                    return 1;
                }
            }
            else
            {
                Console.WriteLine("Destination: " + sFilePathToWriteFileTo + " New ");
            }

            long totalBytesRead = 0;
            using (WebClient client = new WebClient())
            {
                using (Stream streamToReadFrom = client.OpenRead(new Uri(sUrlToReadFileFrom)))
                {
                    using (Stream streamToWriteTo = new FileStream(sFilePathToWriteFileTo, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        int bytesRead = 0;
                        // The buffer is capped at 81920 bytes. A 5000-byte file gets a 5000-byte
                        // buffer, and the size check above ensures the length is at least 1.
                        Byte[] buffer = new Byte[Math.Min(serverFileSize, 81920L)];

                        while ((bytesRead = streamToReadFrom.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            streamToWriteTo.Write(buffer, 0, bytesRead);
                            totalBytesRead += bytesRead;

                            double dProgressPercentage = (double)totalBytesRead / serverFileSize;
                            // The bar has 20 slots. With 40000 of 80000 bytes read, the ratio is
                            // 0.5, giving 10 '#' and 10 '.', and the title shows 10 * 5 = 50%.
                            int iProgressPercentage = (int)(dProgressPercentage * 20.0);

                            // Moving the cursor back makes each chunk redraw the bar over the same
                            // console line.
                            Console.CursorLeft = 1;
                            Console.Write(" [");

                            for (int a = 0; a < iProgressPercentage; a++)
                            {
                                Console.Write("#");
                            }
                            for (int a = iProgressPercentage; a < 20; a++)
                            {
                                Console.Write(".");
                            }
                            Console.Write("] " + totalBytesRead.ToString() + " bytes ");
                            Console.Title = (iProgressPercentage * 5).ToString() + "% " + filename + " HTTP-Get v1.2 " ;
                        }
                        Console.WriteLine();
                        streamToWriteTo.Close();
                    }
                    streamToReadFrom.Close();
                }
            }
            FileInfo outfile = new FileInfo(sFilePathToWriteFileTo);
            // Setting the creation time to the server time means a later run sees equal times at
            // the comparison above and skips the download.
            outfile.CreationTime = serverFileTime; // set downloaded file date to match server
            // A length that differs from the header size gives exit code 1, and the written file
            // is left on disk.
            if (outfile.Length != serverFileSize)
            {
                Console.WriteLine("*** Error file incorrect size ***");
                return 1;
            }
            return 2; // update successful
        }
    }
}
