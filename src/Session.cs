using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SnailCam;

/// <summary>
/// One capture session = one folder of numbered photos (<c>000001.jpg</c>...). Sessions that never got
/// a video can be reopened later; a finished one is marked, or its photos are deleted.
/// </summary>
public sealed class Session
{
    /// <summary>Marker inside a session folder once its video exists: such folders are left out of
    /// <see cref="Unfinished"/>.</summary>
    public const string DoneMarker = "video-made.txt";

    /// <summary>
    /// Save may run concurrently. Incrementing Count and writing the file must stay paired so no
    /// two photos share a number.
    /// </summary>
    private readonly object _lock = new();

    private Session(string photosDir, DateTime started, int count)
    {
        PhotosDir = photosDir;
        Name = Path.GetFileName(photosDir);
        Started = started;
        Count = count;
    }

    public string PhotosDir { get; }
    public string Name { get; }
    public DateTime Started { get; }
    public int Count { get; private set; }
    public DateTime? Ended { get; set; }
    public TimeSpan Elapsed => (Ended ?? DateTime.Now) - Started;

    public static Session Begin(string outputFolder)
    {
        var started = DateTime.Now;
        var dir = Path.Combine(outputFolder, "photos",
            "Snail Cam " + started.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dir);
        return new Session(dir, started, 0);
    }

    /// <summary>
    /// Start time comes from the folder's creation time. Count is the number of .jpg files, so a
    /// later Save continues at Count + 1.
    /// </summary>
    public static Session Reopen(string dir) => new(dir, Directory.GetCreationTime(dir),
        Directory.GetFiles(dir, "*.jpg").Length);

    /// <summary>Earlier captures with no video yet and at least two photos, newest first.</summary>
    public static List<Session> Unfinished(string outputFolder)
    {
        // Any I/O failure yields an empty list. Sessions with fewer than two photos are left out.
        try
        {
            var root = Path.Combine(outputFolder, "photos");
            if (!Directory.Exists(root)) return [];
            return Directory.GetDirectories(root)
                .Where(d => !File.Exists(Path.Combine(d, DoneMarker)))
                .Select(Reopen)
                .Where(s => s.Count >= 2)
                .OrderByDescending(s => s.Started)
                .ToList();
        }
        catch { return []; }
    }

    public void Save(byte[] jpeg)
    {
        lock (_lock)
        {
            Count++;
            // D6 gives 000001.jpg, which matches VideoMaker's %06d pattern.
            File.WriteAllBytes(Path.Combine(PhotosDir, Count.ToString("D6", CultureInfo.InvariantCulture) + ".jpg"), jpeg);
        }
    }

    public string VideoPath(string outputFolder)
    {
        var path = Path.Combine(outputFolder, Name + ".mp4");
        // Never overwrites: tries "Name.mp4", then "Name (2).mp4", "Name (3).mp4" and so on.
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(outputFolder, $"{Name} ({n}).mp4");
        return path;
    }

    public void MarkDone(string video, bool keepPhotos)
    {
        if (keepPhotos)
        {
            // If the marker can't be written, the session shows up again in Unfinished.
            try { File.WriteAllText(Path.Combine(PhotosDir, DoneMarker), "Video: " + video + Environment.NewLine); }
            catch { /* the video is what matters */ }
        }
        else Discard();
    }

    public void Discard()
    {
        try { Directory.Delete(PhotosDir, true); } catch { /* ignored */ }
        try
        {
            // Removes the shared "photos" folder only once no sessions remain in it.
            var holder = Path.GetDirectoryName(PhotosDir);   // the photos folder, if now empty
            if (holder != null && !Directory.EnumerateFileSystemEntries(holder).Any()) Directory.Delete(holder);
        }
        catch { /* ignored */ }
    }
}
