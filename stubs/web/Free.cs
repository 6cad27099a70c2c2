// Stands in for the two free sources: Openverse's image search (api.openverse.org/v1/images/) and
// Wikimedia Commons' API (commons.wikimedia.org/w/api.php): generator=search over the File
// namespace with filetype:bitmap / filetype:video and gsroffset, and generator=categorymembers for
// the featured pictures, newest first. Commons has no safe search; a video comes with its WebM.
using System.Collections.Specialized;
using System.Net;
using System.Text.Json.Nodes;

namespace WebStub;

/// <summary>
/// Pages Media's search results into Openverse's and Commons' JSON. A categorymembers request for
/// any other category gets no pages here, where Commons would list that category's members.
/// </summary>
internal static class Free
{
    // page counts from 1, page_size up to 20; mature=false leaves out what safe search would.
    internal static string Openverse(NameValueCollection q)
    {
        int size = Math.Clamp(int.TryParse(q["page_size"], out var s) ? s : 20, 1, 20);
        int page = Math.Max(1, int.TryParse(q["page"], out var p) ? p : 1);
        var hits = Media.Search(q["q"] ?? "", q["mature"] != "true", "picture");
        var results = new JsonArray();
        foreach (var i in hits.Skip((page - 1) * size).Take(size))
        {
            string id = new Guid(Convert.FromHexString(i.Key + i.Key)).ToString();
            results.Add(new JsonObject
            {
                ["id"] = id, ["title"] = i.Title, ["foreign_landing_url"] = i.Page, ["url"] = i.Full, ["creator"] = Item.Creator,
                ["license"] = Item.License, ["license_version"] = Item.LicenseVersion, ["provider"] = "stubs", ["source"] = "stubs",
                ["filesize"] = i.Bytes, ["filetype"] = Path.GetExtension(i.Name).TrimStart('.'), ["mature"] = Media.Explicit.IsMatch(i.Title),
                ["width"] = i.Width, ["height"] = i.Height, ["thumbnail"] = i.Thumb,
            });
        }
        return new JsonObject { ["result_count"] = hits.Count, ["page_count"] = (hits.Count + size - 1) / size, ["page_size"] = size,
            ["page"] = page, ["results"] = results }.ToJsonString();
    }

    internal static string Commons(NameValueCollection q)
    {
        var props = (q["prop"] ?? "").Split('|');
        int thumbW = int.TryParse(q["iiurlwidth"], out var tw) ? tw : 0;
        List<Item> pages;
        int offset = 0, limit;
        var answer = new JsonObject { ["batchcomplete"] = true };
        if (q["generator"] == "search")
        {
            var query = Media.Query.Parse(q["gsrsearch"] ?? "");
            string kind = query.FileType switch { "video" => "video", "bitmap" => "picture", _ => "" };
            var all = Media.Search(q["gsrsearch"] ?? "", false, kind);
            offset = int.TryParse(q["gsroffset"], out var o) ? o : 0;
            limit = int.TryParse(q["gsrlimit"], out var l) ? l : 10;
            pages = all.Skip(offset).Take(limit).ToList();
            if (offset + limit < all.Count)
                answer["continue"] = new JsonObject { ["gsroffset"] = offset + limit, ["continue"] = "gsroffset||" };
        }
        else if (q["generator"] == "categorymembers" && q["gcmtitle"] == "Category:Featured_pictures_on_Wikimedia_Commons")
        {
            // The featured category here is the folder's pictures, the newest first.
            limit = int.TryParse(q["gcmlimit"], out var l) ? l : 10;
            var all = Media.All().Where(i => i.Kind == "picture").ToList();
            // Only the first gcmlimit pictures are given and no continue follows, where Commons
            // adds a gcmcontinue value when more members remain.
            pages = (q["gcmdir"] == "desc" ? all.OrderByDescending(i => i.Time) : all.OrderBy(i => i.Time)).Take(limit).ToList();
        }
        else return new JsonObject { ["batchcomplete"] = true }.ToJsonString();

        var list = new JsonArray();
        foreach (var (i, n) in pages.Select((i, n) => (i, n)))
        {
            // iiprop is not read: size, url, mime and extmetadata always come, where Commons gives
            // only what iiprop names, which is timestamp and user by default.
            var info = new JsonObject { ["size"] = i.Bytes, ["width"] = i.Width, ["height"] = i.Height };
            if (thumbW > 0)
            {
                // A video's thumbnail is its picture beside it, a picture's its own bytes.
                info["thumburl"] = i.Thumb;
                info["thumbwidth"] = Math.Min(thumbW, i.Width);
                info["thumbheight"] = i.Width == 0 ? 0 : (int)((long)i.Height * Math.Min(thumbW, i.Width) / i.Width);
            }
            info["url"] = i.Full;
            info["descriptionurl"] = i.Page;
            info["descriptionshorturl"] = i.Page;
            info["mime"] = i.Mime;
            info["extmetadata"] = new JsonObject
            {
                ["ObjectName"] = new JsonObject { ["value"] = i.Title, ["source"] = "commons-desc-page" },
                ["Artist"] = new JsonObject { ["value"] = $"<a href=\"{Program.Self}/\">{WebUtility.HtmlEncode(Item.Creator)}</a>", ["source"] = "commons-desc-page" },
                ["LicenseShortName"] = new JsonObject { ["value"] = "CC0", ["source"] = "commons-desc-page", ["hidden"] = "" },
            };
            var page = new JsonObject { ["pageid"] = (int)(Convert.ToUInt32(i.Key[..8], 16) & 0x7FFFFFFF), ["ns"] = 6, ["title"] = "File:" + i.Name };
            if (q["generator"] == "search") page["index"] = offset + n + 1;
            page["imagerepository"] = "local";
            if (props.Contains("imageinfo")) page["imageinfo"] = new JsonArray(info);
            if (props.Contains("videoinfo") && i.Kind == "video")
                page["videoinfo"] = new JsonArray(new JsonObject
                {
                    ["derivatives"] = new JsonArray(new JsonObject
                    {
                        ["src"] = i.Full, ["type"] = "video/webm; codecs=\"vp9\"", ["transcodekey"] = "",
                        ["width"] = i.Width, ["height"] = i.Height,
                    }),
                });
            list.Add(page);
        }
        answer["query"] = new JsonObject { ["pages"] = list };
        return answer.ToJsonString();
    }
}
