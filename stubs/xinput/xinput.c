/* Stands in for Windows' xinput1_4.dll (XInputGetState) on Linux, so GamepadService's own
 * XInput path runs here. Controller 0 reads its state from the file named by SF_GAMEPAD_STATE,
 * one "key=value" a line (numbers decimal or 0x hex; missing keys are 0):
 *   connected=1          0 or a missing file/variable: not connected
 *   buttons=0x1001       XInput wButtons bits: DPAD_UP 0x1 DOWN 0x2 LEFT 0x4 RIGHT 0x8 START 0x10
 *                        BACK 0x20 L3 0x40 R3 0x80 LB 0x100 RB 0x200 A 0x1000 B 0x2000 X 0x4000 Y 0x8000
 *   lt=0 rt=255          triggers 0..255
 *   lx=0 ly=32767 rx=0 ry=0   sticks -32768..32767 (y up is positive)
 * The file is read on every call, so a run changes the controller by rewriting it. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

typedef struct {
    uint16_t wButtons;
    uint8_t bLeftTrigger, bRightTrigger;
    int16_t sThumbLX, sThumbLY, sThumbRX, sThumbRY;
} XINPUT_GAMEPAD;

typedef struct {
    uint32_t dwPacketNumber;
    XINPUT_GAMEPAD Gamepad;
} XINPUT_STATE;

#define ERROR_SUCCESS 0u
#define ERROR_DEVICE_NOT_CONNECTED 1167u

static uint32_t packet;
static XINPUT_GAMEPAD last;

uint32_t XInputGetState(uint32_t index, XINPUT_STATE *state)
{
    const char *path = getenv("SF_GAMEPAD_STATE");
    FILE *f;
    char line[128];
    long connected = 1;
    XINPUT_GAMEPAD g = {0};

    if (index != 0 || !path || !(f = fopen(path, "r")))
        return ERROR_DEVICE_NOT_CONNECTED;
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        long v;
        if (!eq) continue;
        *eq = 0;
        v = strtol(eq + 1, NULL, 0);
        if (!strcmp(line, "connected")) connected = v;
        else if (!strcmp(line, "buttons")) g.wButtons = (uint16_t)v;
        else if (!strcmp(line, "lt")) g.bLeftTrigger = (uint8_t)v;
        else if (!strcmp(line, "rt")) g.bRightTrigger = (uint8_t)v;
        else if (!strcmp(line, "lx")) g.sThumbLX = (int16_t)v;
        else if (!strcmp(line, "ly")) g.sThumbLY = (int16_t)v;
        else if (!strcmp(line, "rx")) g.sThumbRX = (int16_t)v;
        else if (!strcmp(line, "ry")) g.sThumbRY = (int16_t)v;
    }
    fclose(f);
    if (!connected)
        return ERROR_DEVICE_NOT_CONNECTED;
    /* As XInput does, the packet number changes only when the state does. */
    if (memcmp(&g, &last, sizeof g)) { last = g; packet++; }
    state->dwPacketNumber = packet;
    state->Gamepad = g;
    return ERROR_SUCCESS;
}
