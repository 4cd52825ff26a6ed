-- The tables that the service reads and writes, and the two templates that it can't run without:
-- 8, the daily income report, and 9, the VIP birthday greeting, both with sending off.
create table SMS_RegisterInformation (
    smsr_id int identity(1,1) primary key,
    smsr_serial nvarchar(50) not null
);
create table hotels (
    hname nvarchar(100) not null,
    hoteldm nvarchar(50) not null
);
create table sms_templet (
    SMST_ID int primary key,
    SMST_CODE int not null,
    SMST_ISSEND int not null default 0,
    SMST_TIMES int not null default 3,
    SMST_TEL nvarchar(20) null,
    SMST_DATARESOURCE nvarchar(4000) null,
    SMST_BLESS_CONTENT nvarchar(1000) null
);
create table sms_datasource_field (
    sdf_id int identity(1,1) primary key,
    smst_id int not null,
    sdf_name nvarchar(50) not null,
    sdf_order int not null,
    sdf_valid int not null default 1
);
create table sms_queue (
    SMSQ_ID int identity(1,1) primary key,
    SMST_ID int not null,
    SMSQ_TEL nvarchar(20) not null,
    SMSQ_CONTENT nvarchar(1000) not null,
    SMSQ_SEGMENTATION_THRESHOLD int not null,
    SMSQ_UNIT nvarchar(100) null,
    SMSQ_TIME datetime not null,
    SMSQ_TIMES int not null default 0,
    SMSQ_STATUS int not null default 0
);
insert into sms_templet (SMST_ID, SMST_CODE, SMST_ISSEND, SMST_TIMES) values (8, 8, 0, 3);
insert into sms_templet (SMST_ID, SMST_CODE, SMST_ISSEND, SMST_TIMES) values (9, 9, 0, 3);
