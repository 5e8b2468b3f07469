/*
 * Runs sessions in a fresh temporary folder that Dispose deletes: saving numbered photos,
 * reopening a session to continue its count, listing unfinished sessions, marking one done, and
 * turning photos into an MP4 with VideoMaker. The video tests start the real ffmpeg, so Ffmpeg.Exe
 * has to be found.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SnailCam.Tests;

/// <summary>Recording, the unfinished sessions and making the video, in a folder of their own.</summary>
public sealed class SessionTests : IDisposable
{
    private readonly string _output = Directory.CreateTempSubdirectory("snailcam").FullName;

    public void Dispose() => Directory.Delete(_output, true);

    [Fact]
    public void Recording_numbers_the_photos_and_a_reopened_session_goes_on()
    {
        var session = Session.Begin(_output);
        session.Save([1]);
        session.Save([2]);
        // Photos are named by a six-digit counter starting at 1, in the order Save was called.
        Assert.Equal(["000001.jpg", "000002.jpg"], Directory.GetFiles(session.PhotosDir).Select(Path.GetFileName).Order());

        var reopened = Session.Reopen(session.PhotosDir);
        // Reopen counts the photos already there, so the next Save writes 000003 instead of
        // overwriting one.
        Assert.Equal(2, reopened.Count);
        reopened.Save([3]);
        Assert.Equal([3], File.ReadAllBytes(Path.Combine(session.PhotosDir, "000003.jpg")));
    }

    [Fact]
    public void Unfinished_lists_sessions_of_two_photos_or_more_with_no_video_newest_first()
    {
        var older = Photos("older", 3);
        // The pause gives the newer folder a later timestamp, so the newest-first order is
        // decided.
        Thread.Sleep(50);
        var newer = Photos("newer", 2);
        Photos("one photo", 1);
        var done = Photos("done", 2);
        File.WriteAllText(Path.Combine(done, Session.DoneMarker), "");

        // The one-photo session is below the two-photo minimum and the done session carries the
        // marker, so neither is listed.
        Assert.Equal([newer, older], Session.Unfinished(_output).Select(s => s.PhotosDir));
    }

    [Fact]
    public void A_finished_session_keeps_its_photos_behind_the_marker_or_deletes_them()
    {
        var kept = Session.Reopen(Photos("kept", 2));
        kept.MarkDone("kept.mp4", keepPhotos: true);
        Assert.True(File.Exists(Path.Combine(kept.PhotosDir, Session.DoneMarker)));
        Assert.Empty(Session.Unfinished(_output));

        var photos = Path.Combine(_output, "photos");
        // Removing the kept folder leaves the dropped session alone under photos, so deleting it
        // is expected to take the photos folder with it.
        Directory.Delete(kept.PhotosDir, true);
        var dropped = Session.Reopen(Photos("dropped", 2));
        dropped.MarkDone("dropped.mp4", keepPhotos: false);
        Assert.False(Directory.Exists(photos));
    }

    [Fact]
    public async Task Making_the_video_writes_an_mp4_that_a_later_one_does_not_overwrite()
    {
        var session = Session.Begin(_output);
        // ffmpeg's test pattern writes four 64×48 JPEGs straight into the photos folder, past
        // Save, so the session's counter is still at zero.
        RunFfmpeg("-f lavfi -i testsrc=size=64x48:rate=1 -frames:v 4 " + Ffmpeg.Quote(Path.Combine(session.PhotosDir, "%06d.jpg")));
        // Each photo is read, deleted and saved again so Save renumbers them from 000001 and the
        // session counts four; ToList takes the names before the folder changes.
        foreach (var photo in Directory.GetFiles(session.PhotosDir).Order().ToList())
        {
            var jpeg = File.ReadAllBytes(photo);
            File.Delete(photo);
            session.Save(jpeg);
        }
        var video = session.VideoPath(_output);
        var progress = new Reports();

        await VideoMaker.Make(session, video, 30, progress);

        Assert.Equal(Path.Combine(_output, session.Name + ".mp4"), video);
        Assert.True(new FileInfo(video).Length > 0);
        // The last progress report is 1, the end of the work.
        Assert.Equal(1, progress.Values.Last());
        // With the first video now on disk, the next path gets a (2) suffix.
        Assert.Equal(Path.Combine(_output, session.Name + " (2).mp4"), session.VideoPath(_output));
    }

    [Fact]
    public async Task A_broken_photo_fails_with_ffmpegs_own_message()
    {
        var session = Session.Begin(_output);
        session.Save("not a photo"u8.ToArray());

        var error = await Assert.ThrowsAsync<IOException>(() => VideoMaker.Make(session, session.VideoPath(_output), 30, null));
        Assert.Contains("JPEG", error.Message);
    }

    private string Photos(string name, int count)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_output, "photos", name)).FullName;
        for (int i = 1; i <= count; i++) File.WriteAllBytes(Path.Combine(dir, $"{i:D6}.jpg"), [0]);
        return dir;
    }

    private static void RunFfmpeg(string args)
    {
        // Only errors are printed, and a non-zero exit code fails the test.
        using var p = Process.Start(Ffmpeg.Exe!, "-hide_banner -loglevel error " + args);
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }

    private sealed class Reports : IProgress<double>
    {
        /// <summary>
        /// A concurrent queue lets Report be called from any thread without a lock.
        /// </summary>
        public readonly ConcurrentQueue<double> Values = new();
        public void Report(double value) => Values.Enqueue(value);
    }
}
