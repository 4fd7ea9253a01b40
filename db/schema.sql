-- Schema of the HR business layer: the tables its code reads and writes, the two loan
-- procedures and the message texts. Dates are yyyyMMdd text, time stamps yyyyMMddHHmmss.

-- Framework: message texts and the tokens of signed-in users (written by the sign-in service).
CREATE TABLE PCMMESSAGE (MessageCode VARCHAR(20), LangID VARCHAR(5), MessageType VARCHAR(10), MessageText VARCHAR(500),
  PRIMARY KEY (MessageCode, LangID));
CREATE TABLE PCMUSERTOKEN (Token VARCHAR(100) PRIMARY KEY, UserName VARCHAR(50), LangID VARCHAR(5));
CREATE TABLE PCMEPGENPARAM (Parameter VARCHAR(50) PRIMARY KEY, Value1 VARCHAR(200));

-- Loans: type, header, payments, regular repayments and balance rows.
CREATE TABLE PHRBNLOANTYP (LoanType VARCHAR(10) PRIMARY KEY, InterestMethod VARCHAR(10));
CREATE TABLE PHRPA0032 (EmployeeID VARCHAR(20), HeaderSequence INT, StartDate VARCHAR(8), EndDate VARCHAR(8), LoanType VARCHAR(10),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, HeaderSequence));
CREATE TABLE PHRPA0033 (EmployeeID VARCHAR(20), HeaderSequence INT, Sequence INT, StartDate VARCHAR(8), EndDate VARCHAR(8),
  PaymentType VARCHAR(10), Amount DECIMAL(18,2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, HeaderSequence, Sequence));
CREATE TABLE PHRPA0034 (EmployeeID VARCHAR(20), HeaderSequence INT, Sequence INT, StartDate VARCHAR(8), EndDate VARCHAR(8),
  PaymentType VARCHAR(10), RepaymentType VARCHAR(10), Amount DECIMAL(18,2), RateofInterest DECIMAL(9,4),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, HeaderSequence, Sequence));
CREATE TABLE PHRPA0035 (EmployeeID VARCHAR(20), HeaderSequence INT, Sequence INT, StartDate VARCHAR(8), EndDate VARCHAR(8),
  Period VARCHAR(4), Interest DECIMAL(18,2), Principal DECIMAL(18,2), Repayment DECIMAL(18,2), Balance DECIMAL(18,2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, HeaderSequence, Sequence));

-- Medical: allowance (plafond) header and detail, claim header and lines, and their rules.
CREATE TABLE PHRPA0040 (EmployeeID VARCHAR(20), HeaderSequence INT, StartDate VARCHAR(8), EndDate VARCHAR(8),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, HeaderSequence));
CREATE TABLE PHRPA0041 (EmployeeID VARCHAR(20), HeaderSequence INT, Sequence INT, TreatmentType VARCHAR(10), MedicalFamily VARCHAR(4),
  Plafond DECIMAL(18,2), PlafondRemain DECIMAL(18,2), PlafondUsed DECIMAL(18,2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, HeaderSequence, Sequence));
CREATE TABLE PHRPA0042 (EmployeeID VARCHAR(20), HeaderSequence INT, StartDate VARCHAR(8), EndDate VARCHAR(8),
  InvoiceDate VARCHAR(8), PaidDate VARCHAR(8), TreatmentType VARCHAR(10), MedicalFamily VARCHAR(4), ClaimType VARCHAR(10),
  ClaimStatus VARCHAR(2), CoverageByCompany DECIMAL(18,2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, HeaderSequence));
CREATE TABLE PHRPA0043 (EmployeeID VARCHAR(20), HeaderSequence INT, Sequence INT, StartDate VARCHAR(8), EndDate VARCHAR(8),
  CostType VARCHAR(10), TotalAmount DECIMAL(18,2), CoverageByCompany DECIMAL(18,2),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, HeaderSequence, Sequence));
CREATE TABLE PHRBNMEDTREATTYP (TreatmentType VARCHAR(10), StartDate VARCHAR(8), EndDate VARCHAR(8), Plafond VARCHAR(1),
  WageTypeCoverage VARCHAR(10), PRIMARY KEY (TreatmentType, StartDate));
CREATE TABLE PHRBNMEDTREATCOVER (TreatmentType VARCHAR(10), MedicalFamily VARCHAR(4), CostType VARCHAR(10), StartDate VARCHAR(8),
  EndDate VARCHAR(8), CompanyID VARCHAR(10), PayType VARCHAR(10), PayArea VARCHAR(10), PayClass VARCHAR(10), PayGrade VARCHAR(10),
  TransactionLimit DECIMAL(18,2), CovCompanyInLimit DECIMAL(5,2), CovCompanyOverLimit DECIMAL(5,2),
  TransactionFrequency INT, TransactionPeriod INT,
  PRIMARY KEY (TreatmentType, MedicalFamily, CostType, StartDate, CompanyID, PayType, PayArea, PayClass, PayGrade));
CREATE TABLE PHRBNMEDTREATPLAF (CompanyID VARCHAR(10), PayArea VARCHAR(10), PayType VARCHAR(10), PayClass VARCHAR(10),
  PayGrade VARCHAR(10), MedicalFamily VARCHAR(4), TreatmentType VARCHAR(10), PlafondCalculationType VARCHAR(1),
  FixedValue DECIMAL(18,2), Number DECIMAL(9,2), WagetypeBase VARCHAR(10),
  PRIMARY KEY (CompanyID, PayArea, PayType, PayClass, PayGrade, MedicalFamily, TreatmentType));
CREATE TABLE PHRBNMEDCOSTYP (CostType VARCHAR(10) PRIMARY KEY, CostTypeDesc VARCHAR(100));

-- Employee and payroll: status, payroll assignment, recurring and one-off wage types, family,
-- wage type valuation, amounts by class and by payroll group, wage type groups, parameters.
CREATE TABLE PHRPA0002 (EmployeeID VARCHAR(20), StartDate VARCHAR(8), EndDate VARCHAR(8), EmployeeStatus VARCHAR(2),
  CompanyID VARCHAR(10), PRIMARY KEY (EmployeeID, StartDate));
CREATE TABLE PHRPA0003 (EmployeeID VARCHAR(20), StartDate VARCHAR(8), EndDate VARCHAR(8), PayrollType VARCHAR(10),
  PayrollArea VARCHAR(10), PayrollClass VARCHAR(10), PayrollGrade VARCHAR(10), PRIMARY KEY (EmployeeID, StartDate));
CREATE TABLE PHRPA0004 (EmployeeID VARCHAR(20), WageType VARCHAR(10), StartDate VARCHAR(8), EndDate VARCHAR(8),
  Number DECIMAL(9,2), Amount VARCHAR(200), PRIMARY KEY (EmployeeID, WageType, StartDate));
CREATE TABLE PHRPA0005 (EmployeeID VARCHAR(20), WageType VARCHAR(10), StartDate VARCHAR(8), EndDate VARCHAR(8), Sequence INT,
  Number DECIMAL(9,2), Flag VARCHAR(1), Amount DECIMAL(18,2), Currency VARCHAR(3),
  CreateBy VARCHAR(50), CreateDate VARCHAR(14), ChangeBy VARCHAR(50), ChangeDate VARCHAR(14),
  PRIMARY KEY (EmployeeID, WageType, StartDate, Sequence));
CREATE TABLE PHRPA0007 (EmployeeID VARCHAR(20), Sequence INT, StartDate VARCHAR(8), EndDate VARCHAR(8), MedicalFamilyCode VARCHAR(4),
  PRIMARY KEY (EmployeeID, Sequence, StartDate));
CREATE TABLE PHRPYCU0300 (WageTypeDefinition VARCHAR(10), StartDate VARCHAR(8), EndDate VARCHAR(8), Valuation VARCHAR(2),
  PRIMARY KEY (WageTypeDefinition, StartDate));
CREATE TABLE PHRPYCU0303 (WageType VARCHAR(10), StartDate VARCHAR(8), EndDate VARCHAR(8), Amount DECIMAL(18,2),
  PRIMARY KEY (WageType, StartDate));
CREATE TABLE PHRPYCU0304 (WageType VARCHAR(10), StartDate VARCHAR(8), EndDate VARCHAR(8), PayrollType VARCHAR(10),
  PayrollArea VARCHAR(10), PayrollClass VARCHAR(10), PayrollGrade VARCHAR(10), Amount DECIMAL(18,2),
  PRIMARY KEY (WageType, StartDate, PayrollType, PayrollArea, PayrollClass, PayrollGrade));
CREATE TABLE PHRPYCU0305 (WageTypeCum VARCHAR(10), WageType VARCHAR(10), PRIMARY KEY (WageTypeCum, WageType));
CREATE TABLE PHRPYCU0307 (PayrollParameter VARCHAR(20), StartDate VARCHAR(8), EndDate VARCHAR(8), Value VARCHAR(50),
  PRIMARY KEY (PayrollParameter, StartDate));

INSERT INTO PCMMESSAGE VALUES
  ('LN0001', 'EN', 'error', 'A loan needs at least one payment and one repayment line.'),
  ('LN0002', 'EN', 'error', 'The loan type is not set up.'),
  ('MEDMD', 'EN', 'error', 'The employee has no medical allowance master data on this date.'),
  ('BNMINUS', 'EN', 'error', 'The claim is more than the remaining allowance.'),
  ('BNNOPLAF', 'EN', 'error', 'No allowance is set up for treatment type {0}.'),
  ('PY0001', 'EN', 'error', 'The employee has no payroll data on this date.'),
  ('WZEMPNOFOUND', 'EN', 'error', 'The employee is not found.'),
  ('MEDOVER', 'EN', 'error', 'These cost types are over their claim frequency: {0}');

DELIMITER //

-- The loan's last stored balance row that ends before the payoff date: its Sequence as
-- LastTenor and its Balance as LastBalance (0 and 0 when there is none).
CREATE PROCEDURE PDSLOANLASTBALANCEPELUNASAN(IN pEmployeeID VARCHAR(20), IN pPayoffDate VARCHAR(8), IN pHeaderSequence INT, IN pLoanType VARCHAR(10))
BEGIN
  DECLARE vTenor INT DEFAULT 0;
  DECLARE vBalance DECIMAL(18,2) DEFAULT 0;
  SELECT b.Sequence, b.Balance INTO vTenor, vBalance
    FROM PHRPA0035 b JOIN PHRPA0032 h ON h.EmployeeID = b.EmployeeID AND h.HeaderSequence = b.HeaderSequence
   WHERE b.EmployeeID = pEmployeeID AND b.HeaderSequence = pHeaderSequence AND h.LoanType = pLoanType AND b.EndDate < pPayoffDate
   ORDER BY b.Sequence DESC LIMIT 1;
  SELECT vTenor AS LastTenor, vBalance AS LastBalance;
END //

-- The stored balance rows up to LastTenor, then one payoff row in the next month that repays
-- LastBalance with no interest and leaves Balance 0.
CREATE PROCEDURE CBWSLOANSIMULATEPELUNASAN(IN pEmployeeID VARCHAR(20), IN pHeaderSequence INT, IN pLastTenor INT, IN pLastBalance DECIMAL(18,2))
BEGIN
  DECLARE vSequence INT;
  DECLARE vStart DATE;
  SET vSequence = pLastTenor + 1;
  SELECT DATE_ADD(STR_TO_DATE(StartDate, '%Y%m%d'), INTERVAL 1 MONTH) INTO vStart
    FROM PHRPA0035 WHERE EmployeeID = pEmployeeID AND HeaderSequence = pHeaderSequence AND Sequence = pLastTenor;
  SELECT EmployeeID, HeaderSequence, StartDate, EndDate, Period, Interest, Principal, Repayment, Balance, Sequence
    FROM PHRPA0035 WHERE EmployeeID = pEmployeeID AND HeaderSequence = pHeaderSequence AND Sequence <= pLastTenor
  UNION ALL
  SELECT pEmployeeID, pHeaderSequence, DATE_FORMAT(vStart, '%Y%m01'), DATE_FORMAT(LAST_DAY(vStart), '%Y%m%d'), DATE_FORMAT(vStart, '%Y'),
         0, pLastBalance, pLastBalance, 0, vSequence
  ORDER BY Sequence;
END //

DELIMITER ;
