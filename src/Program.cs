/*
 * Looks up a place name through the Bing Maps REST Locations service and prints each match's name
 * and point coordinates. It then requests a rendered route map as a PNG and saves it under a fresh
 * file name in the current directory. Both requests send the key read from app settings. A
 * WebException in either step prints its message, and the program carries on with the next step.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Configuration;
using System.Xml.Linq;

namespace BingRestClient
{
    class Program
    {
        static void Main(string[] args)
        {
            string devKey = ConfigurationManager.AppSettings["DeveloperKey"].ToString();

            string location = "manchester";

            string nsREST = @"http://schemas.microsoft.com/search/local/ws/rest/v1";

            // Each name carries the REST namespace because the response's elements are qualified
            // by it; plain names would match nothing.
            XName rsIndex = XName.Get("ResourceSets", nsREST);
            XName rsIndex_ResourceSet = XName.Get("ResourceSet", nsREST);
            XName rsIndex_ResourceSet_ResourcesIndex = XName.Get("Resources", nsREST);
            XName rsIndex_ResourceSet_ResourcesIndex_Location = XName.Get("Location", nsREST);
            XName rsIndex_ResourceSet_ResourcesIndex_Location_Name = XName.Get("Name", nsREST);
            XName rsIndex_ResourceSet_ResourcesIndex_Location_Point = XName.Get("Point", nsREST);

            string uri = String.Format("http://dev.virtualearth.net/REST/v1/Locations/{0}/?o=xml&key={1}", location, devKey);
            
            try
            {
                XElement xmlFile = XElement.Load(uri);

                // Walks ResourceSets, ResourceSet, Resources, Location and flattens every Location
                // across all sets; if any level is absent the sequence is empty and nothing
                // prints.
                IEnumerable<XElement> locations =
                    from restIndex in xmlFile.Elements(rsIndex)
                        from restIndex_ResourceSet in restIndex.Elements(rsIndex_ResourceSet)
                            from restIndex_ResourceSet_ResourcesIndex in restIndex_ResourceSet.Elements(rsIndex_ResourceSet_ResourcesIndex)
                                from restIndex_ResourceSet_ResourcesIndex_Location in restIndex_ResourceSet_ResourcesIndex.Elements(rsIndex_ResourceSet_ResourcesIndex_Location)
                                    select restIndex_ResourceSet_ResourcesIndex_Location;

                foreach (var item in locations)
                {
                    Console.WriteLine(item.Element(rsIndex_ResourceSet_ResourcesIndex_Location_Name).Value);

                                    foreach (var point in item.Elements(rsIndex_ResourceSet_ResourcesIndex_Location_Point))
                                    {
                                        // Joins the values of every child of Point with ", ", so
                                        // children holding 1 and 2 print as a tab, "1, 2", then a
                                        // tab.
                                        Console.WriteLine("\t{0}\t", string.Join(", ", point.Elements().Select(coordinate => coordinate.Value)));
                                    }
                }
            }
            catch (WebException ex)
            {
                Console.WriteLine(ex.Message);
            }

            //images
            string imageQuery = string.Format("http://dev.virtualearth.net/REST/v1/Imagery/Map/Road/Routes?wp.0=istanbul&wp.1=kocaeli&format=png&mapSize=800,600&key={0}", devKey);

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(imageQuery);
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                using (response)
                {
                    List<Byte> bytes = new List<Byte>();

                    using (Stream input = response.GetResponseStream())
                    {
                        int b;
                        // ReadByte returns -1 only at end of stream, so the whole body is
                        // collected before writing.
                        while ((b = input.ReadByte()) != -1)
                        {
                            bytes.Add((byte)b);
                        }
                    }

                    // A new Guid per run gives each image its own name, so earlier images are not
                    // overwritten.
                    string fileName = string.Format("{0}.png", Path.Combine(Environment.CurrentDirectory, Guid.NewGuid().ToString()));
                    File.WriteAllBytes(fileName, bytes.ToArray());
                }
            }
            catch (WebException ex)
            {
                Console.WriteLine(ex.Message);
            }


        }
    }
}
