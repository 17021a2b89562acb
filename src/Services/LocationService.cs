/*
 * Serves a fixed table, shared by all instances, that maps each US state name to a handful of
 * cities and their latitude and longitude. Screens can list the states, then the cities of one
 * state, then look up a city's coordinates. Every lookup goes through the state first because
 * several city names appear under more than one state, among them Portland, Springfield,
 * Charleston, Augusta, Newark and Kansas City.
 */
namespace Cyrirel.Services;

/// <summary>
/// The US states, a few main cities of each, and the cities' coordinates.
/// </summary>
public class LocationService
{
    /// <summary>
    /// Each value is an array of named tuples in decimal degrees, with every latitude positive and
    /// every longitude negative. There are 50 keys, one per state by its full name, each holding
    /// three to six cities. Keys and city names compare by default ordinal, case-sensitive
    /// equality, so "texas" or "houston" finds nothing. The arrays never leave the class, because
    /// the public methods hand back new lists or tuple copies, so callers cannot change the table.
    /// </summary>
    private static readonly Dictionary<string, (string City, double Latitude, double Longitude)[]> Cities = new()
    {
        ["Alabama"] = new[] { ("Birmingham", 33.5186, -86.8104), ("Montgomery", 32.3668, -86.3000), ("Mobile", 30.6954, -88.0399), ("Huntsville", 34.7304, -86.5861) },
        ["Alaska"] = new[] { ("Anchorage", 61.2181, -149.9003), ("Fairbanks", 64.8378, -147.7164), ("Juneau", 58.3019, -134.4197) },
        ["Arizona"] = new[] { ("Phoenix", 33.4484, -112.0740), ("Tucson", 32.2226, -110.9747), ("Mesa", 33.4152, -111.8315), ("Flagstaff", 35.1983, -111.6513) },
        ["Arkansas"] = new[] { ("Little Rock", 34.7465, -92.2896), ("Fayetteville", 36.0626, -94.1574), ("Fort Smith", 35.3859, -94.3985) },
        ["California"] = new[] { ("Los Angeles", 34.0522, -118.2437), ("San Francisco", 37.7749, -122.4194), ("San Diego", 32.7157, -117.1611), ("San Jose", 37.3382, -121.8863), ("Sacramento", 38.5816, -121.4944) },
        ["Colorado"] = new[] { ("Denver", 39.7392, -104.9903), ("Colorado Springs", 38.8339, -104.8214), ("Boulder", 40.0150, -105.2705) },
        ["Connecticut"] = new[] { ("Hartford", 41.7658, -72.6734), ("New Haven", 41.3083, -72.9279), ("Stamford", 41.0534, -73.5387) },
        ["Delaware"] = new[] { ("Wilmington", 39.7391, -75.5398), ("Dover", 39.1582, -75.5244), ("Newark", 39.6837, -75.7497) },
        ["Florida"] = new[] { ("Miami", 25.7617, -80.1918), ("Orlando", 28.5383, -81.3792), ("Tampa", 27.9506, -82.4572), ("Jacksonville", 30.3322, -81.6557), ("Tallahassee", 30.4383, -84.2807) },
        ["Georgia"] = new[] { ("Atlanta", 33.7490, -84.3880), ("Savannah", 32.0809, -81.0912), ("Augusta", 33.4735, -82.0105) },
        ["Hawaii"] = new[] { ("Honolulu", 21.3069, -157.8583), ("Hilo", 19.7241, -155.0868), ("Kailua", 21.4022, -157.7394) },
        ["Idaho"] = new[] { ("Boise", 43.6150, -116.2023), ("Idaho Falls", 43.4917, -112.0339), ("Coeur d'Alene", 47.6777, -116.7805) },
        ["Illinois"] = new[] { ("Chicago", 41.8781, -87.6298), ("Springfield", 39.7817, -89.6501), ("Naperville", 41.7508, -88.1535) },
        ["Indiana"] = new[] { ("Indianapolis", 39.7684, -86.1581), ("Fort Wayne", 41.0793, -85.1394), ("Bloomington", 39.1653, -86.5264) },
        ["Iowa"] = new[] { ("Des Moines", 41.5868, -93.6250), ("Cedar Rapids", 41.9779, -91.6656), ("Iowa City", 41.6611, -91.5302) },
        ["Kansas"] = new[] { ("Wichita", 37.6872, -97.3301), ("Topeka", 39.0473, -95.6752), ("Kansas City", 39.1141, -94.6275) },
        ["Kentucky"] = new[] { ("Louisville", 38.2527, -85.7585), ("Lexington", 38.0406, -84.5037), ("Frankfort", 38.2009, -84.8733) },
        ["Louisiana"] = new[] { ("New Orleans", 29.9511, -90.0715), ("Baton Rouge", 30.4515, -91.1871), ("Shreveport", 32.5252, -93.7502) },
        ["Maine"] = new[] { ("Portland", 43.6591, -70.2568), ("Augusta", 44.3106, -69.7795), ("Bangor", 44.8012, -68.7778) },
        ["Maryland"] = new[] { ("Baltimore", 39.2904, -76.6122), ("Annapolis", 38.9784, -76.4922), ("Frederick", 39.4143, -77.4105) },
        ["Massachusetts"] = new[] { ("Boston", 42.3601, -71.0589), ("Worcester", 42.2626, -71.8023), ("Cambridge", 42.3736, -71.1097) },
        ["Michigan"] = new[] { ("Detroit", 42.3314, -83.0458), ("Grand Rapids", 42.9634, -85.6681), ("Ann Arbor", 42.2808, -83.7430), ("Lansing", 42.7325, -84.5555) },
        ["Minnesota"] = new[] { ("Minneapolis", 44.9778, -93.2650), ("Saint Paul", 44.9537, -93.0900), ("Duluth", 46.7867, -92.1005) },
        ["Mississippi"] = new[] { ("Jackson", 32.2988, -90.1848), ("Gulfport", 30.3674, -89.0928), ("Hattiesburg", 31.3271, -89.2903) },
        ["Missouri"] = new[] { ("Kansas City", 39.0997, -94.5786), ("St. Louis", 38.6270, -90.1994), ("Springfield", 37.2090, -93.2923) },
        ["Montana"] = new[] { ("Billings", 45.7833, -108.5007), ("Missoula", 46.8721, -113.9940), ("Helena", 46.5891, -112.0391) },
        ["Nebraska"] = new[] { ("Omaha", 41.2565, -95.9345), ("Lincoln", 40.8136, -96.7026), ("Grand Island", 40.9264, -98.3420) },
        ["Nevada"] = new[] { ("Las Vegas", 36.1699, -115.1398), ("Reno", 39.5296, -119.8138), ("Carson City", 39.1638, -119.7674) },
        ["New Hampshire"] = new[] { ("Manchester", 42.9956, -71.4548), ("Nashua", 42.7654, -71.4676), ("Concord", 43.2081, -71.5376) },
        ["New Jersey"] = new[] { ("Newark", 40.7357, -74.1724), ("Jersey City", 40.7178, -74.0431), ("Trenton", 40.2206, -74.7597) },
        ["New Mexico"] = new[] { ("Albuquerque", 35.0844, -106.6504), ("Santa Fe", 35.6870, -105.9378), ("Las Cruces", 32.3199, -106.7637) },
        ["New York"] = new[] { ("New York City", 40.7128, -74.0060), ("Buffalo", 42.8864, -78.8784), ("Rochester", 43.1566, -77.6088), ("Albany", 42.6526, -73.7562) },
        ["North Carolina"] = new[] { ("Charlotte", 35.2271, -80.8431), ("Raleigh", 35.7796, -78.6382), ("Greensboro", 36.0726, -79.7920), ("Durham", 35.9940, -78.8986) },
        ["North Dakota"] = new[] { ("Fargo", 46.8772, -96.7898), ("Bismarck", 46.8083, -100.7837), ("Grand Forks", 47.9253, -97.0329) },
        ["Ohio"] = new[] { ("Columbus", 39.9612, -82.9988), ("Cleveland", 41.4993, -81.6944), ("Cincinnati", 39.1031, -84.5120) },
        ["Oklahoma"] = new[] { ("Oklahoma City", 35.4676, -97.5164), ("Tulsa", 36.1540, -95.9928), ("Norman", 35.2226, -97.4395) },
        ["Oregon"] = new[] { ("Portland", 45.5152, -122.6784), ("Salem", 44.9429, -123.0351), ("Eugene", 44.0521, -123.0868) },
        ["Pennsylvania"] = new[] { ("Philadelphia", 39.9526, -75.1652), ("Pittsburgh", 40.4406, -79.9959), ("Harrisburg", 40.2732, -76.8867) },
        ["Rhode Island"] = new[] { ("Providence", 41.8240, -71.4128), ("Warwick", 41.7001, -71.4162), ("Newport", 41.4901, -71.3128) },
        ["South Carolina"] = new[] { ("Charleston", 32.7765, -79.9311), ("Columbia", 34.0007, -81.0348), ("Greenville", 34.8526, -82.3940) },
        ["South Dakota"] = new[] { ("Sioux Falls", 43.5446, -96.7311), ("Rapid City", 44.0805, -103.2310), ("Pierre", 44.3683, -100.3510) },
        ["Tennessee"] = new[] { ("Nashville", 36.1627, -86.7816), ("Memphis", 35.1495, -90.0490), ("Knoxville", 35.9606, -83.9207), ("Chattanooga", 35.0456, -85.3097) },
        ["Texas"] = new[] { ("Houston", 29.7604, -95.3698), ("Dallas", 32.7767, -96.7970), ("Austin", 30.2672, -97.7431), ("San Antonio", 29.4241, -98.4936), ("Fort Worth", 32.7555, -97.3308), ("El Paso", 31.7619, -106.4850) },
        ["Utah"] = new[] { ("Salt Lake City", 40.7608, -111.8910), ("Provo", 40.2338, -111.6585), ("Ogden", 41.2230, -111.9738) },
        ["Vermont"] = new[] { ("Burlington", 44.4759, -73.2121), ("Montpelier", 44.2601, -72.5754), ("Rutland", 43.6106, -72.9726) },
        ["Virginia"] = new[] { ("Virginia Beach", 36.8529, -75.9780), ("Richmond", 37.5407, -77.4360), ("Norfolk", 36.8508, -76.2859), ("Arlington", 38.8816, -77.0910) },
        ["Washington"] = new[] { ("Seattle", 47.6062, -122.3321), ("Spokane", 47.6588, -117.4260), ("Tacoma", 47.2529, -122.4443), ("Olympia", 47.0379, -122.9007) },
        ["West Virginia"] = new[] { ("Charleston", 38.3498, -81.6326), ("Huntington", 38.4192, -82.4452), ("Morgantown", 39.6295, -79.9559) },
        ["Wisconsin"] = new[] { ("Milwaukee", 43.0389, -87.9065), ("Madison", 43.0731, -89.4012), ("Green Bay", 44.5133, -88.0133) },
        ["Wyoming"] = new[] { ("Cheyenne", 41.1400, -104.8202), ("Casper", 42.8501, -106.3252), ("Laramie", 41.3114, -105.5911) },
    };

    /// <summary>
    /// Builds a fresh list on each call, so a caller may sort or trim it without touching the
    /// table. The order is whatever the dictionary enumerates, and the code does not sort it.
    /// </summary>
    public List<string> GetStates() => Cities.Keys.ToList();

    /// <summary>
    /// A misspelt or differently cased state yields an empty list rather than an exception, while a
    /// null state throws ArgumentNullException from TryGetValue. For "Oregon" the result is
    /// Portland, Salem and Eugene, in table order.
    /// </summary>
    public List<string> GetCitiesForState(string state) =>
        Cities.TryGetValue(state, out var cities) ? cities.Select(c => c.City).ToList() : new List<string>();

    /// <summary>
    /// (0, 0) for a city this list does not hold.
    /// </summary>
    public (double Latitude, double Longitude) GetCoordinates(string city, string state)
    {
        // GetValueOrDefault gives null for an unknown state, and the null-conditional carries that
        // through as a null tuple. For a known state with no such city, FirstOrDefault gives the
        // default tuple, whose City is null.
        var match = Cities.GetValueOrDefault(state)?.FirstOrDefault(c => c.City == city);
        // The City: not null pattern rejects both of those cases. So ("Portland", "Oregon")
        // returns (45.5152, -122.6784), while ("Portland", "Texas") or ("Austin", "texas") returns
        // (0, 0). A miss looks like a point at the origin, which no entry in the table uses.
        return match is { City: not null } found ? (found.Latitude, found.Longitude) : (0, 0);
    }
}
