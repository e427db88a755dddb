/*
 * Stand-in for the closed native Valina BE terminal library (comValinaBE, loaded by
 * 020_Elvotor/src/ComValinaBENet.cs). The simulated terminal is the same as for comValina
 * (see ../valina/comValina.c for the control file); this build gives the BE exports: Payment and
 * Autorisation take an action identifier, and only the customer receipt exists.
 */
#define VALINA_BE
#include "../valina/comValina.c"
