/* A stand-in for the XInput pad device, not the device: it lets ZalreNix's XInputPad run where
   Windows' xinput1_4.dll does not exist. Built as libxinput1_4.dll.so, the name Mono probes for it.
   XInputGetState reads the pad from the text file named by ZALRENIX_PAD, one line per connected
   slot, "slot buttons lt rt lx ly rx ry" in raw XInput values, read again on each call.
   XInputSetState appends "slot left right" to the file named by ZALRENIX_RUMBLE, or to
   standard error when it is unset. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define ERROR_DEVICE_NOT_CONNECTED 1167

typedef struct { uint16_t buttons; uint8_t lt, rt; int16_t lx, ly, rx, ry; } Gamepad;
typedef struct { uint32_t packet; Gamepad pad; } State;
typedef struct { uint16_t left, right; } Vibration;

/* Fills pad from the slot's line of the pad file; returns 1 when the slot is listed. */
static int read_pad(uint32_t index, Gamepad *pad)
{
    const char *path = getenv("ZALRENIX_PAD");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[256];
    int found = 0;
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f))
    {
        unsigned slot, buttons, lt, rt;
        int lx, ly, rx, ry;
        if (sscanf(line, "%u %u %u %u %d %d %d %d", &slot, &buttons, &lt, &rt, &lx, &ly, &rx, &ry) == 8
            && slot == index)
        {
            *pad = (Gamepad){ buttons, lt, rt, lx, ly, rx, ry };
            found = 1;
        }
    }
    fclose(f);
    return found;
}

uint32_t XInputGetState(uint32_t index, State *state)
{
    Gamepad pad;
    if (!read_pad(index, &pad)) return ERROR_DEVICE_NOT_CONNECTED;
    state->packet = 0;
    state->pad = pad;
    return 0;
}

uint32_t XInputSetState(uint32_t index, Vibration *vibration)
{
    Gamepad pad;
    const char *path = getenv("ZALRENIX_RUMBLE");
    FILE *f;
    if (!read_pad(index, &pad)) return ERROR_DEVICE_NOT_CONNECTED;
    f = path ? fopen(path, "a") : stderr;
    if (!f) return ERROR_DEVICE_NOT_CONNECTED;
    fprintf(f, "%u %u %u\n", index, vibration->left, vibration->right);
    if (f != stderr) fclose(f);
    return 0;
}
