/* Stand-in for user32.dll's keyboard lights on Linux, where there is no keyboard to drive.
   It keeps the toggle state of the lock keys and prints each change of a light to stderr. */
#include <stdio.h>

#define KEYEVENTF_KEYUP 2

static int locked[256];

static const char *lightName(unsigned char vk)
{
    switch (vk)
    {
    case 0x90: return "NumLock";
    case 0x14: return "CapsLock";
    case 0x91: return "ScrollLock";
    }
    return NULL;
}

short GetKeyState(int virtualKeyCode)
{
    return locked[virtualKeyCode & 0xFF] ? 1 : 0;
}

void keybd_event(unsigned char vk, unsigned char scan, int flags, int extrainfo)
{
    const char *name = lightName(vk);
    if (name == NULL || (flags & KEYEVENTF_KEYUP))
        return;
    locked[vk] = !locked[vk];
    fprintf(stderr, "%s light %s\n", name, locked[vk] ? "on" : "off");
}
