/* Stand-in for the game runtime's platform layer: plain bodies for the host calls that the patched
   translated code makes. */
#include <stdlib.h>
#include "recomp.h"

static uint32_t last_cam;

void guest_cmatrix_mul(CPU *cpu, int variant) { (void)cpu; (void)variant; }

void guest_cmatrix_get_quaternion(CPU *cpu) { (void)cpu; }

int platform_nitro_held_for_car(uint32_t car) { (void)car; return 0; }

int platform_buttons_mode(void) { return 0; }

void platform_request_exit(void) { exit(0); }

void camera_note_cam(uint32_t cam) { last_cam = cam; }

void camera_filter_last(void) { (void)last_cam; }
