/* Stand-in for the driver library weabapi: nf_unRegisterDriver records the driver it is asked to
 * unregister in $STUBS_STATE/records.log and reports success (0); no driver is touched. */
#include "record.h"

int nf_unRegisterDriver(const char *driverName)
{
    record("weabapi unregistered driver %s", driverName);
    return 0;
}
