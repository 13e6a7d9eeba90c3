/* Stand-in for the native register core (libGeoInfoVIntegraCore.so) that src/ calls through
   DllImport("GeoInfoVIntegraCore"). Its structs mirror the C# *Stc layouts of src/ exactly
   (LayoutKind.Sequential; a ByValTStr string is a char array of its SizeConst). */
#ifndef GEOINFOVINTEGRACORE_H
#define GEOINFOVINTEGRACORE_H

#include <sqlite3.h>

typedef struct { int m_iRetCode; char m_csMessage[1024]; char m_csStack[1024]; } IOSRFullErrorDataStc;
typedef struct { char m_csValue[256]; } EdiValueStc;
typedef struct { int m_iSize; char m_csName[64]; char m_csValue[512]; } EdiNetAttributeStc;
typedef struct { int m_iId; char m_csName[256]; } EdiSubjectStc;
typedef struct { char m_csName[64]; char m_csValue[1024]; } EdiDataStc;
typedef struct { char m_csName[64]; } EdiDescribeDataStc;
typedef struct { double m_dX; double m_dY; } EdiPointStc;
typedef struct { int m_iSize; int m_iStatus; char m_csClause[2048]; } ClauseStc;
typedef struct { int m_iSize; int m_iClauseNo; ClauseStc *m_pClauseArr; } GetClauseParamStc;

int WebIntegraConnect(const char *csConnect, sqlite3 **pDB, IOSRFullErrorDataStc *ErrInfo);
void WebIntegraDisconnect(sqlite3 *pDB);

int WebIntegraGetOwners(int iIdx, sqlite3 *pDB, const char *Id, const int *pSubjects, int iNoSubject,
                        EdiNetAttributeStc **pOwnersArr, int *iSize, IOSRFullErrorDataStc *ErrInfo);
int WebIntegraGetSubjects(int iIdx, sqlite3 *pDB, EdiSubjectStc **pSubjects, int *iSize, IOSRFullErrorDataStc *ErrInfo);
int WebGetClause(int iIdx, sqlite3 *pDB, GetClauseParamStc **pClause, IOSRFullErrorDataStc *ErrInfo);
int WebGetDataIntegra(int iIdx, sqlite3 *pDB, const EdiNetAttributeStc *inData, int iInSize, int iInRecSize,
                      const EdiNetAttributeStc *metaData, int iMetaSize, int iMetaRecSize,
                      EdiNetAttributeStc **outData, int *iOutSize, int *iOutRecSize, IOSRFullErrorDataStc *ErrInfo);
int WebIntegraDataExt(int iIdx, sqlite3 *pDB, const char *Code, const char *Identifier,
                      const EdiDescribeDataStc *pDescArr, int iNoDesc, const EdiDataStc *pAddDataArr, int iNoAddData,
                      int *iStatus, EdiDataStc **p2DataArr, int *iNoData, EdiPointStc **p2PointArr, int *iNoPoint,
                      IOSRFullErrorDataStc *ErrInfo);

int WebIntegraExportWrg(int iIdx, sqlite3 *pDB, int iType, const EdiValueStc *IdArr, int iNoId,
                        const EdiValueStc *OwnerIdArr, int iOwnerNoId, int eFlags, const int *pSubjects, int iNosubjects,
                        const ClauseStc *pClauses, int iNoClauses, const char *csExportPath, const char *csPrinterName,
                        const char *csUser, const char *csScale, const EdiValueStc *pJEW, int iNoJew,
                        char **csFileName, IOSRFullErrorDataStc *ErrInfo);
int WebIntegraGroundClassReport(int iIdx, sqlite3 *pDB, const EdiValueStc *IdArr, int iNoId,
                                const EdiValueStc *OwnerIdArr, int iOwnerNoId, int eFlags, const int *pSubjects,
                                int iNosubjects, const ClauseStc *pClauses, int iNoClauses, const char *csExportPath,
                                const char *csPrinterName, const char *csUser, char **csFileName,
                                IOSRFullErrorDataStc *ErrInfo);
int WebIntegraRciwnRaport(int iIdx, sqlite3 *pDB, const EdiValueStc *IdArr, int iNoId, const int *pSubjects,
                          int iNosubjects, const char *csExportPath, const char *csPrinterName, char **csFileName,
                          IOSRFullErrorDataStc *ErrInfo);

#endif
