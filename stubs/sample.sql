-- Sample data for the start command: a hotel, a registration with a serial, and two messages due
-- now, one that sends and one with an empty number, which is retried and then marked failed.
insert into hotels (hname, hoteldm) values ('Sample Hotel', 'H001');
insert into SMS_RegisterInformation (smsr_serial) values ('SAMPLE-SERIAL-0001');
insert into sms_queue (SMST_ID, SMSQ_TEL, SMSQ_CONTENT, SMSQ_SEGMENTATION_THRESHOLD, SMSQ_UNIT, SMSQ_TIME)
values (9, '13800000000', 'Welcome to Sample Hotel', 69, 'Sample Hotel', GETDATE());
insert into sms_queue (SMST_ID, SMSQ_TEL, SMSQ_CONTENT, SMSQ_SEGMENTATION_THRESHOLD, SMSQ_UNIT, SMSQ_TIME)
values (9, '', 'A message with no number', 69, 'Sample Hotel', GETDATE());
-- The 10:00 jobs' templates, with sending left off as schema.sql sets it: template 9 greets two
-- members, template 8 reports the day's income to 13700000000.
update sms_templet set SMST_BLESS_CONTENT = 'Dear &, happy birthday from &!',
    SMST_DATARESOURCE = 'select ''Li'' as name, ''13900000001'' as phone union all select ''Wang'', ''13900000002''' where SMST_ID = 9;
update sms_templet set SMST_TEL = '13700000000', SMST_BLESS_CONTENT = 'Rooms &, other &, refunds &.',
    SMST_DATARESOURCE = 'select ''A'' as sign, 0 as a, 0 as b, 0 as c, 0 as d, 3200 as amount
        union all select ''L'', 0, 0, 0, 0, 150 union all select ''M'', 0, 0, 0, 0, 80 union all select ''AA'', 0, 0, 0, 0, 60' where SMST_ID = 8;
insert into sms_datasource_field (smst_id, sdf_name, sdf_order) values (9, 'name', 1), (9, 'hotelName', 2), (8, 'A', 1), (8, 'other', 2), (8, 'AA', 3);
