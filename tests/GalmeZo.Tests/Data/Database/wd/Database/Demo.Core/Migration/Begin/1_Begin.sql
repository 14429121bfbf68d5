PRINT 'migration begin'
