/*
 * Stand-in for the music player (a host program, not available here): a process named Spotify
 * that runs until it is ended. Its first argument is the WAV file it "plays"; the audio engine
 * stand-in reads it from /proc/<pid>/cmdline.
 */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
