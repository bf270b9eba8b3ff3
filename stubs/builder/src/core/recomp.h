/* Stand-in for the game runtime's core header: the guest CPU state that the translated C works on,
   and the host calls that the setup program's patches insert. */
#ifndef RECOMP_H
#define RECOMP_H

#include <stdint.h>

typedef struct CPU {
    uint32_t r[16];
} CPU;

void guest_cmatrix_mul(CPU *cpu, int variant);
void guest_cmatrix_get_quaternion(CPU *cpu);
int platform_nitro_held_for_car(uint32_t car);
int platform_buttons_mode(void);
void platform_request_exit(void);

#endif
