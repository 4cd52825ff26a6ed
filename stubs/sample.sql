-- Sample data for the start command: a hotel, a registration with a serial, and two messages due
-- now, one that sends and one with an empty number, which is retried and then marked failed.
insert into hotels (hname, hoteldm) values ('Sample Hotel', 'H001');
insert into SMS_RegisterInformation (smsr_serial) values ('SAMPLE-SERIAL-0001');
insert into sms_queue (SMST_ID, SMSQ_TEL, SMSQ_CONTENT, SMSQ_SEGMENTATION_THRESHOLD, SMSQ_UNIT, SMSQ_TIME)
values (9, '13800000000', 'Welcome to Sample Hotel', 69, 'Sample Hotel', GETDATE());
insert into sms_queue (SMST_ID, SMSQ_TEL, SMSQ_CONTENT, SMSQ_SEGMENTATION_THRESHOLD, SMSQ_UNIT, SMSQ_TIME)
values (9, '', 'A message with no number', 69, 'Sample Hotel', GETDATE());
