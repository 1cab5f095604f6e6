// Stand-in for the Bing Maps REST service at dev.virtualearth.net, answering the two calls that
// src/Program.cs makes. Start it with --urls http://127.0.0.1:PORT; the program reaches it through
// http_proxy=http://127.0.0.1:PORT, and Kestrel routes the proxy-form request line by its path.
using System.Xml.Linq;
using SkiaSharp;

XNamespace ns = "http://schemas.microsoft.com/search/local/ws/rest/v1";
(string Name, double Latitude, double Longitude)[] places =
{
    ("Manchester, Greater Manchester, United Kingdom", 53.4808, -2.2426),
    ("Manchester, NH, United States", 42.9956, -71.4548),
    ("Manchester, CT, United States", 41.7759, -72.5215),
    ("Istanbul, Turkey", 41.0082, 28.9784),
    ("Kocaeli, Turkey", 40.8533, 29.8815),
};

var app = WebApplication.Create(args);

// Each place whose name contains the query, case aside; none gives an empty Resources.
app.MapGet("/REST/v1/Locations/{query}", (string query) => Results.Text(
    new XElement(ns + "Response", new XElement(ns + "ResourceSets", new XElement(ns + "ResourceSet",
        new XElement(ns + "Resources",
            from place in places
            where place.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            select new XElement(ns + "Location",
                new XElement(ns + "Name", place.Name),
                new XElement(ns + "Point",
                    new XElement(ns + "Latitude", place.Latitude),
                    new XElement(ns + "Longitude", place.Longitude))))))).ToString(),
    "application/xml"));

// Stands in for a renderer: a blank PNG of the size in mapSize ("W,H").
app.MapGet("/REST/v1/Imagery/Map/Road/Routes", (string mapSize) =>
{
    var size = mapSize.Split(',').Select(int.Parse).ToArray();
    using var bitmap = new SKBitmap(size[0], size[1]);
    bitmap.Erase(SKColors.White);
    using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
    return Results.File(png.ToArray(), "image/png");
});

app.Run();
